/*
 * Builds a MEF catalog from one directory, taking files that match a search pattern and dropping
 * any whose bare name matches one of several wildcard exclude masks. Each kept file becomes its
 * own DirectoryCatalog, and all of them are merged into one aggregate catalog.
 */
using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;
using System.ComponentModel.Composition.Primitives;
using System.Linq;
using System.Text.RegularExpressions;

namespace NonWindowsCommon
{
    public class SelectiveDirectoryCatalogBuilder
    {
        private string IncludeMask;
        private IEnumerable<string> ExcludeMasks;
        private string Path;

        public SelectiveDirectoryCatalogBuilder(string path, string includeMask, IEnumerable<string> excludeMasks)
        {
            Path = path;
            IncludeMask = includeMask;
            ExcludeMasks = excludeMasks;
        }
        public ComposablePartCatalog BuildCatalog()
        {
            List<DirectoryCatalog> functionalCatalogs = new List<DirectoryCatalog>();
            // Wildcards become regexes, for example "*.Tests.dll" becomes ".*[.]Tests[.]dll". The
            // patterns are not anchored, so IsMatch succeeds if the pattern occurs anywhere in the
            // name.
            List<Regex> excluders = (from r in ExcludeMasks select new Regex(r.Replace(".", "[.]").Replace("*", ".*").Replace("?", "."))).ToList();

            System.Func<string, bool> IsExcluded = (testString) => { return excluders.Any(e => e.IsMatch(testString)); };

            foreach (string PossibleDll in System.IO.Directory.GetFiles(Path, IncludeMask))
            {
                // Keep only the part after the last directory separator so masks test the bare file name.
                string fileName = (PossibleDll.IndexOf(System.IO.Path.DirectorySeparatorChar) != -1) ? PossibleDll.Substring(PossibleDll.LastIndexOf(System.IO.Path.DirectorySeparatorChar) + 1) : PossibleDll;

                if (IsExcluded(fileName) == false)
                {
                    // The file name is passed as the search pattern, so this catalog covers just
                    // that file in the directory.
                    functionalCatalogs.Add(new DirectoryCatalog(Path, fileName));
                }
            }


            // With no files kept, the aggregate is empty and exports nothing.
            return new AggregateCatalog(functionalCatalogs);
        }
    }
}
