using System;
using System.Runtime.InteropServices;

namespace PylonC.NET
{
    /// <summary>
    /// Helper functions for loading pylon C Runtime
    /// </summary>
    internal static class Bootstrapper
    {
        private static bool m_isInitialized = false;

        #region Native imports for loading a module

        /// <summary>
        /// Loads a shared object into memory.
        /// </summary>
        /// <param name="lpFileName">Path and file name of the shared object.</param>
        /// <returns>The functions returns a handle to the loaded shared object on success, IntPtr.Zero otherwise.</returns>
        [DllImport ("kernel32.dll", SetLastError=true)]
        private static extern IntPtr LoadLibrary (String lpFileName);

        /// <summary>
        /// Frees a shared object from memory.
        /// </summary>
        /// <param name="hModule">Handle to the shared object obtained when loading it.</param>
        /// <returns>returns true on success, false otherwise.</returns>
        [DllImport ("kernel32.dll", SetLastError=true)]
        private static extern bool FreeLibrary (IntPtr hModule);
        
        #endregion

        /// <summary>
        /// Loads pylon C Runtime if not yet loaded.
        /// </summary>
        /// <returns>Returns true if successful.</returns>
        internal static bool Initialize()
        {
            if (!m_isInitialized)
            {
                // Check the pylon installation
                string varValue = Environment.GetEnvironmentVariable( "PYLONC_ROOT" );
                if (varValue != null)
                {
                    IntPtr module = IntPtr.Zero;
                    // IntPtr is 4 bytes in a 32-bit process and 8 in a 64-bit one, so this picks
                    // the folder matching the process bitness; a mismatched DLL would fail to
                    // load.
                    string platformFolderName = ( Marshal.SizeOf( module ) == 4 ? "Win32\\" : "x64\\" );
                    String dllName = varValue + "\\bin\\" + platformFolderName + "PylonC_MD_VC100.dll";
                    // Load pylon 4 Runtime
                    module = LoadLibrary( dllName );
                    GenApi.GetLastErrorMessage();
                    // A failed load returns IntPtr.Zero, which must not be passed to FreeLibrary;
                    // it leaves the flag false, so the method returns false and a later call retries.
                    if (module != IntPtr.Zero)
                    {
                        m_isInitialized = true;
                        // Free PylonC
                        FreeLibrary( module );
                    }
                }
                else
                {
                    // Reached on every call until a load has succeeded.
                    throw new System.Exception( "Environment variable PYLONC_ROOT not found. Install the pylon C Runtime." );
                }
            }
            return m_isInitialized;
        }
    }
}
