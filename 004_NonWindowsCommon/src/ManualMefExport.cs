/*
 * Wraps an already-built object as a MEF composable part, so a container can hand that exact
 * instance out for a contract type without attribute discovery. The part exports one contract
 * named by the type's full name, declares no imports and has no import wiring.
 */
namespace NonWindowsCommon {
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.Composition;
    using System.ComponentModel.Composition.Primitives;
    public class ManualMefExport : ComposablePart
    {
        private List<ExportDefinition> ExportsList;
        private List<ImportDefinition> ImportsList;
        private Dictionary<string, object> MetaDict;
        private object Instance;

        public override IEnumerable<ExportDefinition> ExportDefinitions
        {
            // Holds exactly the one export definition built in the constructor.
            get { return ExportsList; }
        }

        public override IEnumerable<ImportDefinition> ImportDefinitions
        {
            get { return ImportsList; }
        }

        public override IDictionary<string, object> Metadata
        {
            get { return MetaDict; }
        }

        public ManualMefExport(Type contractType, CreationPolicy creationPolicy, object instance)
        {
            Instance = instance;

            // Part metadata and the export definition both carry the type identity and creation
            // policy, so imports of the contract type match the export.
            Dictionary<string, object> metaDict = new Dictionary<string, object>()
            {
                {"ExportTypeIdentity", contractType.FullName },
                {typeof(CreationPolicy).FullName, creationPolicy}
            };

            ExportDefinition exportDef = new ExportDefinition(contractType.FullName, metaDict);

            ExportsList = new List<ExportDefinition>() { exportDef };
            ImportsList = new List<ImportDefinition>(); // Empty list since not importing anything
            MetaDict = metaDict;
        }
        /// <summary>
        /// The definition argument is ignored, so every request returns the same instance passed to
        /// the constructor, whatever creation policy was given.
        /// </summary>
        public override object GetExportedValue(ExportDefinition definition)
        {
            return Instance;
        }

        /// <summary>
        /// Left empty because the part declares no imports, so composition has nothing to set here.
        /// </summary>
        public override void SetImport(ImportDefinition definition, IEnumerable<Export> exports)
        {

        }
    }
}
