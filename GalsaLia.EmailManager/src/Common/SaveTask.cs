/*
 * Uploads one local file as multipart form posts to the service named by the UploadServiceUrl app
 * setting, and records whether the service accepted it. Save reads the file size and sends files
 * up to the chunk size in one request and larger ones in numbered chunks, on a thread-pool task.
 * It then maps the final response text to SuccessfulResult and ResultMessage. Both senders post
 * the same flow fields plus upload type, client, file database id and an Authorization header, all
 * taken from the FileInformation given to the constructor.
 */
using System.Net;
using System.IO;
using Serilog;
using System;
using System.Globalization;
using System.Threading.Tasks;

namespace GalsaLia.EmailManager.Common
{
	class SaveTask
	{
        /// <summary>
        /// May be null. Filename then gives "", FileId gives -1, and Save returns at once.
        /// </summary>
        private readonly FileInformation _fileInformation;

        public string Filename {
            get{
                if(_fileInformation == null){
                    return "";
                }
                return _fileInformation.fileName;
            }
        }

        public int FileId {
          get{
              if(_fileInformation == null){
                  return -1;
              }
              return _fileInformation.fileId;
          }
      }

        /// <summary>
        /// Set only by Save. Before Save runs, or when it returns early, they stay false and null.
        /// </summary>
        public bool SuccessfulResult { get; private set; }
        public string ResultMessage { get; private set; }
        public int UserId { get { return _fileInformation.userId; } }

        /// <summary>
        /// A chunk is 2,048,000 bytes. A file of exactly this size or smaller goes in one request.
        /// </summary>
        private readonly long fileUploadChunkSizeInBytes = 2048000;

        internal SaveTask(FileInformation fileInformation){
            _fileInformation = fileInformation;
        }

        public async Task Save()
        {
            if(_fileInformation == null){
                return;
            }

            // The size of the file on disk decides between the single and the chunked path. A
            // missing file throws here, before anything is sent.
            long fileSizeInBytes = new System.IO.FileInfo(_fileInformation.fullPath).Length;
            MultipartForm postResult;

            if(isFileSmallEnoughToSendAllAtOnce(fileSizeInBytes)){
                postResult = await Task.Run(() => SendFileInOneChunk(fileSizeInBytes));
            } else {
                postResult = await Task.Run(() => SendFileInChunks(fileSizeInBytes));
            }

            // Success means the response text equals "true" ignoring case. On the chunked path
            // this is the response of the first failing chunk or of the last chunk.
            if(postResult.ResponseText.ToString().ToLower() != "true"){
                // Responses that match isUnauthorisedResponse get the fixed message
                // "Unauthorized", and other failures keep the service's text.
                if(isUnauthorisedResponse(postResult.ResponseText.ToString())){
                    SuccessfulResult = false;
                    ResultMessage = "Unauthorized";
                } else {
                    SuccessfulResult = false;
                    ResultMessage = postResult.ResponseText.ToString();
                }
            } else {
                SuccessfulResult = true;
                ResultMessage = postResult.ResponseText.ToString();
            }
        }

        private MultipartForm SendFileInChunks(long fileSizeInBytes){
            // The chunk count is the size divided by the chunk size, rounded up and never below 1.
            // Example: 5,000,000 / 2,048,000 = 2.44, so 3 chunks of 2,048,000, 2,048,000 and
            // 904,000 bytes.
            int totalChunks = Convert.ToInt32(Math.Max(Math.Ceiling(Convert.ToDouble(fileSizeInBytes)/Convert.ToDouble(fileUploadChunkSizeInBytes)),1));

            // Every chunk of this upload carries this same flowIdentifier, while the
            // single-request path makes a fresh one.
            Guid streamGuid = Guid.NewGuid();

            MultipartForm uploadForm = null;

            using (FileStream fileToReadFrom = new FileStream(_fileInformation.fullPath, FileMode.Open, FileAccess.Read))
            {
                using (MemoryStream memoryStream = new MemoryStream())
                {
                    int bytesread = 0;

                    // The same CookieContainer is given to each chunk's form.
                    CookieContainer cookies = new CookieContainer();
                    // Setting the length first makes GetBuffer expose at least a full chunk of
                    // space, so Read fills it directly.
                    memoryStream.SetLength(fileUploadChunkSizeInBytes);
                    for (int i = 0; i < totalChunks; i++)
                    {
                        bytesread = fileToReadFrom.Read(memoryStream.GetBuffer(), 0, Convert.ToInt32(fileUploadChunkSizeInBytes));
                        
                        // Only a short read, as for the final chunk, shrinks the stream, so
                        // flowChunkSize and the bytes sent match what was read.
                        if(bytesread < fileUploadChunkSizeInBytes){
                            memoryStream.SetLength(bytesread);
                        }

                        uploadForm = new MultipartForm(AppState.Settings.AppSettings.Settings["UploadServiceUrl"].Value);
                        uploadForm.CookieContainer = cookies;
                        uploadForm.SetField("flowTotalChunks", totalChunks.ToString());
                        uploadForm.SetField("uploadType", _fileInformation.fileTypeId.ToString(CultureInfo.InvariantCulture));
                        uploadForm.SetField("clientId", _fileInformation.clientId.ToString());
                        uploadForm.SetField("fileDbId", _fileInformation.fileId.ToString(CultureInfo.InvariantCulture));
                        // Chunk numbers are 1-based.
                        uploadForm.SetField("flowChunkNumber", (i + 1).ToString());
                        uploadForm.SetField("flowChunkSize", memoryStream.Length.ToString());
                        uploadForm.SetField("flowTotalSize", fileSizeInBytes.ToString());
                        uploadForm.SetField("flowIdentifier", streamGuid.ToString());
                        uploadForm.SetField("flowFilename", _fileInformation.fileName);
                        uploadForm.FileContentType = "application/octet-stream";
                        uploadForm.AddHeader("Authorization", _fileInformation.authToken);

                        uploadForm.SendFileChunk(memoryStream, _fileInformation.fileName);

                        // Stops at the first chunk whose response is not "true" and returns that
                        // form for Save to report.
                        if(uploadForm.ResponseText.ToString().ToLower() != "true"){
                            return uploadForm;
                        }
                    }
                }
            }
            return uploadForm;
        }

        private bool isFileSmallEnoughToSendAllAtOnce(long fileSizeInBytes){
            return fileSizeInBytes <= fileUploadChunkSizeInBytes;
        }

        private MultipartForm SendFileInOneChunk(long fileSizeInBytes){
            MultipartForm uploadForm = new MultipartForm(AppState.Settings.AppSettings.Settings["UploadServiceUrl"].Value);
            // On the single-request path the chunk number and the chunk count are both 1, the
            // chunk size equals the total size, and the file is sent by path.
            uploadForm.SetField("flowTotalChunks", "1");
            uploadForm.SetField("uploadType", _fileInformation.fileTypeId.ToString(CultureInfo.InvariantCulture));
            uploadForm.SetField("clientId", _fileInformation.clientId.ToString());
            uploadForm.SetField("fileDbId", _fileInformation.fileId.ToString(CultureInfo.InvariantCulture));
            uploadForm.SetField("flowChunkNumber", "1");
            uploadForm.SetField("flowChunkSize", fileSizeInBytes.ToString());
            uploadForm.SetField("flowTotalSize", fileSizeInBytes.ToString());
            uploadForm.SetField("flowIdentifier", Guid.NewGuid().ToString());
            uploadForm.SetField("flowFilename", _fileInformation.fileName);
            uploadForm.FileContentType = "application/octet-stream";
            uploadForm.AddHeader("Authorization", _fileInformation.authToken);
            
            uploadForm.SendFile(_fileInformation.fullPath);

            return uploadForm;
        }

        private bool isUnauthorisedResponse(string responseText){
            // Matching is by substring and case-sensitive, so any response containing "401", such
            // as "Error 401", counts.
            if(responseText.Contains("401") || responseText.Contains("not authorised") || responseText.Contains("not authorized") || responseText.Contains("do not have permission")){
                return true;
            } else {
                return false;
            }
        }

        /// <summary>
        /// Copies the file into a copies subfolder beside it, creating the folder if absent, and
        /// appends the current tick count to the name: dir\a.msg becomes
        /// dir\copies\a&lt;ticks&gt;.msg.
        /// </summary>
        private void MakeCopyOfFile(string fullLocalPathAndFilename){
            if(!Directory.Exists(Path.GetDirectoryName(fullLocalPathAndFilename) +"\\copies\\")){
                Directory.CreateDirectory(Path.GetDirectoryName(fullLocalPathAndFilename) +"\\copies\\");
            }

            string copyOfFilename = Path.GetDirectoryName(fullLocalPathAndFilename) +"\\copies\\"+ 
            Path.GetFileNameWithoutExtension(fullLocalPathAndFilename) + 
            DateTime.Now.Ticks.ToString() + 
            Path.GetExtension(fullLocalPathAndFilename);
            
            File.Copy(fullLocalPathAndFilename, copyOfFilename);
        }
    }
}
