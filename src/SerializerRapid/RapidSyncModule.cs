using ActiproSoftware.Text;
using RobotStudio.Services.Rapid;
using RobotStudio.Services.Rapid.Language;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace RobotStudio.Services.RapidSync.SerializerRapid
{
    /// <summary>
    /// One module of a sync operation: its document, the parse the sentences are read from, the
    /// task's symbols, and the edit transaction that collects the changes until they are applied.
    /// </summary>
    internal class RapidSyncModule
    {
        private RapidSyncModule()
        {
        }

        /// <summary>
        /// Takes the module's document from the task context; a module the context does not hold
        /// ends the synchronization with MODULE_NOT_EXIST.
        /// </summary>
        public static async Task<RapidSyncModule> Create(RapidTaskContext taskContext, string moduleId)
        {
            ICodeDocument document = taskContext.GetDocumentFromDocumentId(moduleId);
            if (document == null)
            {
                throw new RapidSyncException(new RasLogMessage(RasLogMessageID.MODULE_NOT_EXIST, moduleId));
            }

            RapidParseData parseData = await document.WaitForCurrentParseData();
            return new RapidSyncModule
            {
                TaskContext = taskContext,
                CodeDocument = document,
                ParseData = parseData,
                ModuleName = parseData.DomDocument.Module.Name,
                SymbolTable = taskContext.SymbolTable,
                EditTransaction = new RapidEditTransaction(document.CurrentSnapshot.Text),
                SyncedData = new Dictionary<string, RasSentence>(StringComparer.OrdinalIgnoreCase)
            };
        }

        public string ModuleName { get; private set; }

        public ICodeDocument CodeDocument { get; private set; }

        public RapidTaskContext TaskContext { get; private set; }

        public RapidParseData ParseData { get; private set; }

        public RapidSymbolTable SymbolTable { get; private set; }

        public RapidEditTransaction EditTransaction { get; private set; }

        /// <summary>
        /// Data sentences written to this module, by data url.
        /// </summary>
        public Dictionary<string, RasSentence> SyncedData { get; private set; }

        /// <summary>
        /// Gives the document back to the task context.
        /// </summary>
        public void Close()
        {
            TaskContext.ReleaseDocument(CodeDocument);
        }
    }
}
