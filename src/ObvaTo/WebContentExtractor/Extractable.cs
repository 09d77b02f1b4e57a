/*
 * Fills an object from web content: each Extract overload turns its arguments into a StringDict
 * and passes this object to Extractor, while Arg builds arguments and the debug methods delegate
 * to DebugExtractInfo.
 */
namespace ObvaTo.WebContentExtractor
{
    public class Extractable
    {
        #region PublicMethods

        public bool Extract()
        {
            return Extract(new StringDict());
        }

        public bool Extract(ExtractArguments args)
        {
            return Extract(args.args);
        }

        public bool Extract(StringDict args)
        { 
            // A new Extractor per call, so no extractor state carries between extractions.
            Extractor extractor = new Extractor();
            return extractor.Extract(this, args);
        }
        
        public ExtractArguments Arg(string name, string val)
        {
            return new ExtractArguments(name, val);
        }

        #endregion

        #region DebugMethods

        public override string ToString()
        {
            return DebugExtractInfo.ToString(this);
        }

        public object ToJson()
        {
            return DebugExtractInfo.ToJson(this);
        }
        #endregion
    }
}
