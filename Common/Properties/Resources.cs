namespace Common.Properties
{
    /// <summary>
    /// Texts of the database layer. The event keys are the keys the imports also pass as
    /// literals.
    /// </summary>
    public static class DbResources
    {
        public static string MessageErrorInsert => "Error insert";
        public static string DocImportedHeader => nameof(DocImportedHeader);
        public static string DocImportedBody => nameof(DocImportedBody);
    }
}

namespace Common.Core
{
    /// <summary>
    /// Keys of the import events.
    /// </summary>
    public static class EventMager
    {
        public static string StartVarItemsImportedHeader => nameof(StartVarItemsImportedHeader);
        public static string StartVarItemsImportedBody => nameof(StartVarItemsImportedBody);
        public static string VarItemsImportedHeader => nameof(VarItemsImportedHeader);
        public static string VarItemsImportedBody => nameof(VarItemsImportedBody);
    }
}
