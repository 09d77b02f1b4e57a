/*
 * Holds the mirror list from the TV database. Each MirrorType property picks a mirror whose
 * type_mask has that bit set.
 */
namespace ObvaTo.TheTVDB
{
    [ObvaTo.WebContentExtractor.SourceURL ("http://www.thetvdb.com/api/@@APIKEY@@/mirrors.xml")]
    public class Mirrors: ObvaTo.WebContentExtractor.Extractable
    {
        [ObvaTo.WebContentExtractor.XPath("/Mirrors/Mirror")]
        public Mirror[] mirrors;

        /// <summary>
        /// Returns 0 when no mirror list was ever assigned.
        /// </summary>
        public int CountMirrors
        {
            get
            {
                if(mirrors != null)
                    return mirrors.Length;
                else
                    return 0;
            }
        }

        /// <summary>
        /// The loop never breaks, so if several mirrors share the bit, the last one in document
        /// order wins. If none has the bit, the result is null.
        /// </summary>
        private Mirror GetMirrorWithMask(MirrorType mask)
        {
            Mirror found_mirror = null;

            foreach(Mirror mirror in mirrors)
            {
                if((mirror.type_mask & (int)mask) != 0)
                    found_mirror = mirror;
            }

            return found_mirror;
        }

        public Mirror XMLMirror
        {
            get
            {
                return GetMirrorWithMask(MirrorType.XML);
            }
        }

        public Mirror BannerMirror
        {
            get
            {
                return  GetMirrorWithMask(MirrorType.BANNER);
            }
        }

        public Mirror ZipMirror
        {
            get
            {
                return GetMirrorWithMask(MirrorType.ZIP);
            }
        }
    }
}
