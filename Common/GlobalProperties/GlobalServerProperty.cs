namespace Common.GlobalProperties
{
    /// <summary>
    /// State of the whole server that its functions read.
    /// </summary>
    public class GlobalServerProperty
    {
        private static readonly GlobalServerProperty _instance = new GlobalServerProperty();

        public static GlobalServerProperty Instance() => _instance;

        public bool InMaintenance { get; set; }
    }
}
