/*
 * Holds one mirror entry from the TV database mirror list: its id, its path, and a bit mask of the
 * content types it serves.
 */
namespace ObvaTo.TheTVDB
{
    public class Mirror
    {
        [ObvaTo.WebContentExtractor.XPath("id/text()")]
        public string ID;

        [ObvaTo.WebContentExtractor.XPath("mirrorpath/text()")]
        public string Path;

        [ObvaTo.WebContentExtractor.XPath("typemask/text()")]
        public int type_mask;
    }
}
