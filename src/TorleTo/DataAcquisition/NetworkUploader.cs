using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace TorleTo.DataAcquisition
{
    /// <summary>
    /// Copies locally written temporary files to their final (network) location: prepare names
    /// the pairs, perform copies them, complete waits for the copy and forgets the pairs.
    /// </summary>
    public class NetworkUploader
    {
        private List<string> sourceFiles_ = new List<string>();
        private List<string> targetFiles_ = new List<string>();
        private bool deleteSource_;
        private Task upload_;

        public NetworkUploader()
        {
        }

        public void PrepareForNetworkUpload(List<string> sourceFiles, List<string> targetFiles, bool deleteSource)
        {
            sourceFiles_ = new List<string>(sourceFiles);
            targetFiles_ = new List<string>(targetFiles);
            deleteSource_ = deleteSource;
        }

        /// <summary>
        /// Starts the copy; with wait it returns once the copy is done.
        /// </summary>
        public void PerformNetworkUpload(bool wait)
        {
            List<string> sources = sourceFiles_;
            List<string> targets = targetFiles_;
            bool deleteSource = deleteSource_;
            upload_ = Task.Run(() => Upload(sources, targets, deleteSource));
            if (wait)
                upload_.Wait();
        }

        public void CompleteNetworkUpload()
        {
            if (upload_ != null)
                upload_.Wait();
            upload_ = null;
            sourceFiles_ = new List<string>();
            targetFiles_ = new List<string>();
        }

        /// <summary>
        /// The temporary file may be hidden; the target is made visible.
        /// </summary>
        private static void Upload(List<string> sources, List<string> targets, bool deleteSource)
        {
            for (int i = 0; i < sources.Count; i++)
            {
                File.Copy(sources[i], targets[i], true);
                File.SetAttributes(targets[i], File.GetAttributes(targets[i]) & ~FileAttributes.Hidden);
                if (deleteSource)
                    File.Delete(sources[i]);
            }
        }
    }
}
