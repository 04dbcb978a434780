namespace TallaVik.Antivirus.ApiClient.EventArgs
{
    // Written in full: the namespace EventArgs hides System.EventArgs here.
    public class DownloadProgressEventArgs : System.EventArgs
    {
        public DownloadProgressEventArgs(int progressPercentage)
        {
            ProgressPercentage = progressPercentage;
        }

        /// <summary>
        /// 0 to 100.
        /// </summary>
        public int ProgressPercentage { get; }
    }
}
