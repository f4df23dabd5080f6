using Serilog;
using System;
using System.Collections;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;

namespace GalsaLia.EmailManager.Common
{
    /// <summary>
    /// Builds a multipart/form-data POST by hand and sets ContentLength from the string lengths.
    /// Because of that, every field, name and header must be ASCII.
    /// </summary>
    public class MultipartForm
    {
        private Hashtable coFormFields;
        private NameValueCollection coFormHeaders = new NameValueCollection();
        protected HttpWebRequest coRequest;
        private Stream coFileStream;

        #region Public Events, Properties, Methods

        public event EventHandler<string> Log;

        /// <summary>
        /// Indicates the version of HTTP to use for the connection. 1.1 by default.
        /// </summary>
        public Version TransferHttpVersion { get; set; }

        /// <summary>
        /// Indicates the content type of the file, default is 'text/xml'. Modify for other
        /// file content types such as 'text/plain'
        /// </summary>
        public string FileContentType { get; set; }

        public CookieContainer CookieContainer { get; set; }

        /// <summary>
        /// Contructor. Pass in the Url that is the target for the file.
        /// </summary>
        /// <param name="url">Url that receives the file</param>
        public MultipartForm(string url)
        {
            URL = url;

            coFormFields = new Hashtable();
            ResponseText = new StringBuilder();
            BufferSize = 10240;
            // The boundary must never appear in the body. ContentBoundary and EndingBoundary are
            // derived from it in the setter.
            BeginBoundary = "ou812--------------8c405ee4e38917c";
            TransferHttpVersion = HttpVersion.Version11;
            FileContentType = "text/xml";
        }

        /// <summary>
        /// This boundary string separates each input field and file in the 
        /// request. You can adjust the boundary string if you need something
        /// different.
        /// </summary>
        public string BeginBoundary
        {
            get { return _BeginBoundary; }
            set
            {
                _BeginBoundary = value;
                ContentBoundary = "--" + BeginBoundary;
                EndingBoundary = ContentBoundary + "--";
            }
        }

        private string _BeginBoundary;

        protected string ContentBoundary { get; set; }

        protected string EndingBoundary { get; set; }

        /// <summary>
        /// Text response returned from the web site.
        /// </summary>
        public StringBuilder ResponseText { get; set; }

        /// <summary>
        /// Url to the server.
        /// </summary>
        public string URL { get; set; }

        /// <summary>
        /// Size of the HTTP buffer used for sending the file. Default is 10K
        /// </summary>
        public int BufferSize { get; set; }
        #endregion

        #region Fields and Property Setting/Getting
        public void SetFilename(string path)
        {
            // Once this is set, the body is written to a new local file instead of the request,
            // and GetResponse does nothing. FileMode.Create overwrites any file already there.
            coFileStream = new FileStream(path, FileMode.Create, FileAccess.Write);
        }
        /// <summary>
        /// Add form string fields to the request.
        /// </summary>
        public void SetField(string key, string str)
        {
            // Hashtable order is not defined, so the order of fields on the wire is not fixed.
            coFormFields[key] = str; // allow overwriting of fields!
        }
        /// <summary>
        /// Allow setting a header entry.
        /// </summary>

        public void AddHeader(string key, string value)
        {
            coFormHeaders.Add(key, value);
        }
        #endregion

        public virtual Stream GetStream()
        {

            Stream oStream;

            if (coFileStream == null)
                oStream = coRequest.GetRequestStream();
            else
                oStream = coFileStream;
            return oStream;
        }

        /// <summary>
        /// Retrieves the full response text.
        /// </summary>
        public virtual void GetResponse()
        {
            if (coFileStream == null)
            {
                WebResponse response;
                try
                {
                    response = coRequest.GetResponse();
                }
                catch (WebException wex)
                {
                    //error response from server which contains the useful info
                    Serilog.Log.Error(wex, "GetResponse Error");
                    response = wex.Response;
                }

                if (response != null)
                {
                    StreamReader postDataStream = new StreamReader(response.GetResponseStream());
                    // Lines are joined without their line breaks.
                    this.ResponseText.Length = 0;
                    string resultLine;
                    while ((resultLine = postDataStream.ReadLine()) != null)
                    {
                        this.ResponseText.Append(resultLine);
                    }
                    response.Close();
                }
                else
                {
                    throw new Exception("MultipartForm: Error retrieving server response");
                }
            }
        }


        /// <summary>
        /// Sends the file and other field variables to the Url.
        /// </summary>
        /// <param name="filename">Path of the file to send.</param>
        public void SendFile(string filename)
        {
            this.coRequest = (HttpWebRequest)WebRequest.Create(URL);
            this.coRequest.ProtocolVersion = this.TransferHttpVersion;
            this.coRequest.Method = "POST";

            // Create the boundaries.
            this.coRequest.ContentType = "multipart/form-data; boundary=" + this.BeginBoundary;
            this.coRequest.Headers.Add("Cache-Control", "no-cache");
            this.coRequest.Headers.Add(this.coFormHeaders);
            this.coRequest.KeepAlive = true;
            // Header and trailer are ascii so this should work even for 
            // 'unicode' files transfers since the file content is the 
            // data that might be unicode, but not the ASCII header/trailer

            string formFields = GetFormfields();
            string header = GetFileheader(filename);
            string trailer = GetFiletrailer();

            FileInfo fi = new FileInfo(filename);
            // Uses character counts as byte counts, which only holds for ASCII. For example, 200
            // field chars, a 120 char header, a 40 char trailer and a 1000 byte file give 1360.
            this.coRequest.ContentLength = formFields.Length
                                + header.Length
                                + trailer.Length
                                + fi.Length;

            Stream oRequestStream = this.GetStream();
            WriteString(oRequestStream, formFields);
            WriteString(oRequestStream, header);
            // Read errors are swallowed in WriteFile, so a short body no longer matches
            // ContentLength and the request fails when it is sent.
            WriteFile(oRequestStream, filename);
            WriteString(oRequestStream, trailer);

            // The response is read before the request stream is closed, so it depends on the
            // stream being complete once the declared length has been written.
            this.GetResponse();

            oRequestStream.Close();
            this.coRequest = null;
        }


        /// <summary>
        /// Sends the file and other field variables to the Url from a stream source.
        /// Allows sending of partial chunks of the file at a time.
        /// </summary>
        /// <param name="fileStream">Stream to read from</param>
        /// <param name="filename">Content-Disposition filename</param>
        public void SendFileChunk(Stream fileStream, string filename)
        {
            this.coRequest = (HttpWebRequest)WebRequest.Create(URL);
            if (this.CookieContainer != null)
                this.coRequest.CookieContainer = this.CookieContainer;

            this.coRequest.ProtocolVersion = this.TransferHttpVersion;
            this.coRequest.Method = "POST";

            // Create the boundaries.
            this.coRequest.ContentType = "multipart/form-data; boundary=" + this.BeginBoundary;
            this.coRequest.Headers.Add("Cache-Control", "no-cache");
            this.coRequest.Headers.Add(this.coFormHeaders);
            this.coRequest.KeepAlive = true;

            string formFields = GetFormfields();
            string header = GetFileheader(filename);
            string trailer = GetFiletrailer();
            this.coRequest.ContentLength = formFields.Length
                             + header.Length
                             + trailer.Length
                             + fileStream.Length;

            Stream oRequestStream = this.GetStream();
            WriteString(oRequestStream, formFields);
            WriteString(oRequestStream, header);
            WriteFileChunk(oRequestStream, fileStream);
            WriteString(oRequestStream, trailer);

            this.GetResponse();

            oRequestStream.Close();
            this.coRequest = null;
        }

        #region Support Methods

        public void WriteString(Stream stream, string str)
        {
            // Non-ASCII characters become '?', which keeps the byte count equal to the string
            // length.
            byte[] lcData = (new System.Text.ASCIIEncoding()).GetBytes(str);
            stream.Write(lcData, 0, lcData.Length);
        }
        public string GetFormfields()
        {
            string lineEnd = "\r\n"; // Windows line end
            string lcTemp = "";

            IDictionaryEnumerator loEnum = this.coFormFields.GetEnumerator();
            while (loEnum.MoveNext())
            {
                // Each field is written as the boundary, then a Content-Disposition line, a blank
                // line, and the value.
                lcTemp = lcTemp + this.ContentBoundary + lineEnd +
                         CONTENT_DISP + "\"" + (string)loEnum.Key + "\"" + lineEnd + lineEnd +
                         (string)loEnum.Value + lineEnd;

            }
            return lcTemp;
        }
        public string GetFileheader(string filename)
        {
            // The server reads the part named sendfile. Only the file name, without the path, is
            // sent.
            return this.ContentBoundary + "\r\n" +
                   CONTENT_DISP + "\"sendfile\"; filename=\"" + Path.GetFileName(filename) + "\"\r\n" +
                   "Content-type: " + this.FileContentType + "\r\n\r\n";
        }

        public string GetFiletrailer()
        {
            return "\r\n" + this.EndingBoundary;
        }

        public void WriteFile(Stream stream, string filename)
        {
            try
            {
                using (FileStream fs = new FileStream(filename, System.IO.FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    fs.Seek(0, System.IO.SeekOrigin.Begin);

                    byte[] lcFile = new byte[this.BufferSize];

                    int bytesRead;
                    while ((bytesRead = fs.Read(lcFile, 0, this.BufferSize)) > 0)
                        stream.Write(lcFile, 0, bytesRead);
                }
            }
            catch (Exception ex)
            {
                this.LogMessage(ex.Message);
            }
        }

        public void WriteFileChunk(Stream stream, Stream fileStream)
        {
            try
            {
                fileStream.Seek(0, SeekOrigin.Begin);
                byte[] lcFile = new byte[this.BufferSize];
                int bytesRead;
                while ((bytesRead = fileStream.Read(lcFile, 0, this.BufferSize)) > 0)
                    stream.Write(lcFile, 0, bytesRead);

            }
            catch (Exception ex)
            {
                this.LogMessage(ex.Message);
            }
        }

        private void LogMessage(string message)
        {
            if (this.Log != null)
                this.Log(this, message);
        }

        private static string CONTENT_DISP = "Content-Disposition: form-data; name=";
        #endregion
    }
}
