/*
 * Two immutable types: DownloadProgress holds a product name and a progress value fixed in its
 * constructor, and MainWindowClose carries no data.
 */
namespace manager.Common
{
    public class DownloadProgress
    {
        public DownloadProgress(string productName, double progressValue)
        {
            ProductName = productName;
            ProgressValue = progressValue;
        }
        public string ProductName { get; }

        public double ProgressValue { get; }
    }

    public class MainWindowClose
    {
        public MainWindowClose()
        {
        }
    }
}   
