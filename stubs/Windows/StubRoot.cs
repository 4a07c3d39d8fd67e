// Stand-in for the Windows host: finds the folder that holds the files which replace the
// registry and the event log. Set WINDOWS_STUB_ROOT to choose it; default ~/.windows-stub.
using System;
using System.IO;

namespace Windows.Stubs
{
    public static class StubRoot
    {
        public const string EnvironmentVariable = "WINDOWS_STUB_ROOT";

        public static string Path
        {
            get
            {
                string? root = Environment.GetEnvironmentVariable(EnvironmentVariable);
                if (string.IsNullOrWhiteSpace(root))
                    root = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".windows-stub");
                Directory.CreateDirectory(root);
                return root;
            }
        }
    }
}
