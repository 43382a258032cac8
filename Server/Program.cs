using System;

namespace Server
{
    /// <summary>
    /// Starts the server's CeDi function and stops it on Enter.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            using (var ceDiManager = new SF_CeDiManager.CeDiManager())
            {
                ceDiManager.Start();
                Console.WriteLine("CeDiManager started. Press Enter to stop.");
                Console.ReadLine();
                ceDiManager.Stop();
            }
        }
    }
}
