/*
 * Uploads a local audio file as the multipart part "songfile" through Requester's begin/write/end
 * sequence. The file is streamed in 1024-byte chunks, and percent progress goes to an optional
 * BackgroundWorker. The reply's <uploadsong> XML is then parsed into an UploadSong carrying the
 * server's track id and file name. The local file stream is closed in finally, even when the
 * upload or parsing throws.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using System.Net;
using System.ComponentModel;

namespace drarinex.shared.Entities
{
    [XmlRoot("uploadsong")]
    public class UploadSong
    {
        const int UploadChunkSize = 1024;

        private string _trackid;

        [XmlElement("trackid")]
        public string TrackId
        {
            get { return _trackid; }
            set { _trackid = value; }
        }

        private string _filename;

        [XmlElement("filename")]
        public string Filename
        {
            get { return _filename; }
            set { _filename = value; }
        }

        public static UploadSong Upload(string filename, BackgroundWorker worker)
        {
            FileStream fs = null;
            try
            {
                fs = new FileStream(filename, FileMode.Open, FileAccess.Read);
                byte[] buffer = new byte[UploadChunkSize];
                long remaining = fs.Length;

                // The filename sent to the server is a new random GUID, not the local path.
                // fs.Length is passed so the declared Content-Length matches the bytes written
                // below.
                HttpWebRequest request = Requester.BeginRequest("master_song.php?mode=uploadsong&from=mixer",
                                                 fs.Length, "audio/mpeg3", "songfile",
                                                 Guid.NewGuid().ToString(), true);

                int progressReport = 1;
                if (worker != null)
                {
                    worker.ReportProgress(0, "Uploading Mastered Song to Drarinex Servers.");
                }

                Stream requestStream = request.GetRequestStream();
                while (true)
                {
                    if (remaining >= UploadChunkSize)
                    {
                        fs.Read(buffer, 0, UploadChunkSize);
                        requestStream.Write(buffer, 0, UploadChunkSize);
                        remaining -= UploadChunkSize;
                        progressReport++;
                        if (progressReport > 100)
                        {
                            progressReport = 0;
                        }
                        if (worker != null)
                        {
                            // Percent of bytes sent so far. Example: a 4096-byte file has 3072
                            // bytes remaining after the first chunk, giving 100/4096*1024 = 25.
                            worker.ReportProgress(Convert.ToInt32(100.0 / fs.Length * (fs.Length - remaining)), "Uploading.... Please wait");
                        }
                    }
                    else
                    {
                        // Handles the last partial chunk. When remaining is 0, as with an empty
                        // file or an exact multiple of 1024, nothing is written.
                        fs.Read(buffer, 0, (int)remaining);
                        requestStream.Write(buffer, 0, (int)remaining);
                        break;
                    }

                    requestStream.Flush();
                }


                // Must come after every payload byte is written, because it appends the closing
                // boundary that BeginRequest's length already counted.
                Response result = Requester.EndRequest(request);

                return Entity.FromString<UploadSong>(result.Result);


            }
            finally
            {
                if (fs != null)
                {
                    fs.Close();
                }
            }
        }
    }
}
