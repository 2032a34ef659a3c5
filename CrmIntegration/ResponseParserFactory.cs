/*
 * Chooses the response parser for a scenario request from its declared response type. JSON, XML
 * and plain text each get a new parser instance, and any other value throws ArgumentException.
 */
using System;

namespace CrmIntegration
{
    class ResponseParserFactory
    {
        readonly ProcessingContext _context;

        public ResponseParserFactory(ProcessingContext context)
        {
            _context = context;
        }

        internal IResponseParser GetParser(ScenarioRequest request)
        {
            switch (request.ResponseType)
            {
                case ResponseType.Json:
                    return new JsonResponseParser();
                case ResponseType.Xml:
                    return new XmlResponseParser();
                case ResponseType.PlainText:
                    return new PlainTextResponseParser();
                default:
                    throw new ArgumentException(string.Format("Unknown auth type: {0}", request.ResponseType));
            }
        }
    }
}
