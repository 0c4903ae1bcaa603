using System.Collections.Generic;

namespace Bbr.Setup
{
    /// <summary>
    /// import-manifest.json: what the last commit installed. The lowercase field names are the
    /// JSON names JavaScriptSerializer writes and reads.
    /// </summary>
    internal sealed class ImportManifest
    {
        public int schema;
        public string xexSha256;
        public int assetPatchVersion;
        // Content ids of the imported DLC packages.
        public string[] dlc;
    }

    /// <summary>
    /// .import-journal.json: the moves of one commit, written before the first move so that
    /// recovery can roll them back or finish them.
    /// </summary>
    internal sealed class ImportJournal
    {
        // The stage folder's name under resources.
        public string stage;
        public List<ImportMove> moves = new List<ImportMove>();
        public bool committed;
    }

    internal sealed class ImportMove
    {
        // Relative to the stage folder.
        public string source;
        // Relative to the resources folder.
        public string target;
        // Relative to the stage folder; where an existing target is kept until the commit ends.
        public string backup;
        public bool existed;
    }
}
