/*
 * Maps Google-native document MIME types to the formats they can be exported as. The first format
 * listed for a type is its default. Two more tables turn a format name into a file extension and
 * into the export MIME type. Callers check a type with ValidateMimeType, then ask for the
 * extension or the export URL of that default format.
 */
using System.Collections.Generic;

namespace CloudStorageService.GoogleDrive
{
    class GoogleDriveDocExportLinksConfig
    {
        /// <summary>
        /// Keyed by Google-native MIME type; GetDocumentType and GetDownloadUrlForGoogleDoc read
        /// only index 0 of each array.
        /// </summary>
        private Dictionary<string, string[]> _exportLinksConfig;
        /// <summary>
        /// Format name to file extension; every name used in _exportLinksConfig has an entry.
        /// </summary>
        private Dictionary<string, string> _exportDocumentType;
        /// <summary>
        /// Format name to the MIME type sent in the export request.
        /// </summary>
        private Dictionary<string, string> _exportConvert;

        public GoogleDriveDocExportLinksConfig()
        {
            _exportLinksConfig = new Dictionary<string, string[]>()
            {
                {"application/vnd.google-apps.document", new string[]{"MicrosoftWord", "OpenDocument", "HTML", "RTF", "TEXT", "PDF"}},
                {"application/vnd.google-apps.presentation", new string[]{"PowerPoint", "TEXT", "PDF"}},
                {"application/vnd.google-apps.drawing", new string[]{"PNG", "JPEG", "SVG", "PDF"}},
                {"application/vnd.google-apps.form", new string[]{"MicrosoftExcel", "OpenOfficeSpreadsheet", "PDF"}},
                {"application/vnd.google-apps.spreadsheet", new string[]{"MicrosoftExcel", "OpenOfficeSpreadsheet", "PDF"}}
            };

            _exportDocumentType = new Dictionary<string, string>()
            {
                { "MicrosoftWord", "docx" },
                { "MicrosoftExcel", "xlsx" },
                { "PowerPoint", "pptx" },
                { "OpenDocument", "odt" },
                { "OpenOfficeSpreadsheet", "ods" },
                { "TEXT", "txt" },
                { "RTF", "rtf" },
                { "HTML", "html" },
                { "PDF", "pdf" },
                { "PNG", "png" },
                { "JPEG", "jpeg" },
                { "SVG", "svg" }
            };

            _exportConvert = new Dictionary<string, string>()
            {
                { "MicrosoftWord", "application/vnd.openxmlformats-officedocument.wordprocessingml.document" },
                { "MicrosoftExcel", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet" },
                { "PowerPoint", "application/vnd.openxmlformats-officedocument.presentationml.presentation" },
                { "OpenDocument", "application/vnd.oasis.opendocument.text" },
                { "OpenOfficeSpreadsheet", "application/x-vnd.oasis.opendocument.spreadsheet" },
                { "TEXT", "text/plain" },
                { "RTF", "application/rtf" },
                { "HTML", "text/html" },
                { "PDF", "application/pdf" },
                { "PNG", "image/png" },
                { "JPEG", "image/jpeg" },
                { "SVG", "image/svg+xml" }
            };
        }

        /// <summary>
        /// True only for the five Google-native types above. Call this first, because the other
        /// public methods index into a null array and throw NullReferenceException for unknown
        /// types.
        /// </summary>
        public bool ValidateMimeType(string mimeType)
        {
            return _exportLinksConfig.ContainsKey(mimeType);
        }

        /// <summary>
        /// Example: a spreadsheet MIME type gives "MicrosoftExcel" at index 0, which maps to
        /// "xlsx".
        /// </summary>
        public string GetDocumentType(string mimeType)
        {
            string typeName = null;
            string[] exportDocumentType = GetExportTypes(mimeType);

            _exportDocumentType.TryGetValue(exportDocumentType[0], out typeName);

            return typeName;
        }

        /// <summary>
        /// Example: a document MIME type gives "MicrosoftWord", whose wordprocessingml MIME type is
        /// appended unencoded after the id in the Drive v3 export path.
        /// </summary>
        public string GetDownloadUrlForGoogleDoc(string mimeType, string id)
        {
            string exportMimeType = null;
            string[] exportDocumentType = GetExportTypes(mimeType);

            _exportConvert.TryGetValue(exportDocumentType[0], out exportMimeType);

            return "https://www.googleapis.com/drive/v3/files/" + id + "/export?mimeType=" + exportMimeType;
        }

        /// <summary>
        /// Returns null when the type is not a key.
        /// </summary>
        private string[] GetExportTypes(string mimeType)
        {
            string[] exportType = null;
            _exportLinksConfig.TryGetValue(mimeType, out exportType);           
            return exportType;
        }
    }
}
