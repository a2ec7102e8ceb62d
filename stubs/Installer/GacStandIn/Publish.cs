// Stands in for System.EnterpriseServices.Internal.Publish (the GAC publisher), whose GacInstall and
// GacRemove throw NotImplementedException under Mono. This stand-in keeps its "GAC" in a plain folder:
// the folder named by the environment variable TELMELIN_GAC_DIR, else <LocalApplicationData>/TelmeLin/GAC.
// An installed assembly is a copy of the file, under its own file name, in that folder.
using System;
using System.IO;

namespace System.EnterpriseServices.Internal
{
    /// <summary>
    /// Puts assemblies into the stand-in GAC folder and takes them out again.
    /// </summary>
    public class Publish
    {
        /// <summary>
        /// The folder that stands in for the GAC, created on demand.
        /// </summary>
        private static string GacFolder
        {
            get
            {
                var folder = Environment.GetEnvironmentVariable("TELMELIN_GAC_DIR");
                if (String.IsNullOrEmpty(folder))
                    folder = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TelmeLin"), "GAC");
                Directory.CreateDirectory(folder);
                return folder;
            }
        }

        /// <summary>
        /// Copies the assembly into the GAC folder, replacing an earlier copy.
        /// </summary>
        /// <param name="AssemblyPath">Path of the assembly file; it must exist.</param>
        public void GacInstall(string AssemblyPath)
        {
            File.Copy(AssemblyPath, Path.Combine(GacFolder, Path.GetFileName(AssemblyPath)), true);
        }

        /// <summary>
        /// Removes the assembly's copy from the GAC folder. An assembly not in it is left alone.
        /// </summary>
        /// <param name="AssemblyPath">Path of the assembly file that was installed.</param>
        public void GacRemove(string AssemblyPath)
        {
            var installed = Path.Combine(GacFolder, Path.GetFileName(AssemblyPath));
            if (File.Exists(installed))
                File.Delete(installed);
        }
    }
}
