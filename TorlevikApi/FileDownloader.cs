namespace TorlevikApi
{
    using System;
    using System.Net;

    public class DownloadProgressEventArgs : EventArgs
    {
        public int ProgressPercentage;
    }

    public delegate void DownloadProgressEventHandler(object sender, DownloadProgressEventArgs e);

    /// <summary>
    /// Downloads one file into a folder, under the name that ends its address.
    /// </summary>
    public class FileDownloader
    {
        public event DownloadProgressEventHandler ProgressChanged;
        public event EventHandler DownloadCompleted;

        public void DownloadAsync(string url, string folder)
        {
            Uri address = new Uri(url);
            WebClient client = new WebClient();
            client.DownloadProgressChanged += (sender, e) =>
            {
                if (ProgressChanged != null)
                {
                    ProgressChanged(this, new DownloadProgressEventArgs { ProgressPercentage = e.ProgressPercentage });
                }
            };
            client.DownloadFileCompleted += (sender, e) =>
            {
                if (e.Error != null)
                {
                    // DownloadCompleted is raised even on failure, and the error is kept only in
                    // Api.LastError, so listeners must read it there.
                    Api.LastError = e.Error.Message;
                }
                client.Dispose();
                if (DownloadCompleted != null)
                {
                    DownloadCompleted(this, EventArgs.Empty);
                }
            };
            client.DownloadFileAsync(address, Api.AddBS(folder) + Api.JustFName(address.AbsolutePath));
        }
    }
}
