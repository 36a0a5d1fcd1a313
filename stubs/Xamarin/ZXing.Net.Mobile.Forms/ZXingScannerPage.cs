// Stand-in for ZXing.Net.Mobile.Forms ZXingScannerPage: a page whose camera scans while it is shown; when the
// host scans a barcode (Host.Scan) OnScanResult is raised with a ZXing.Result of the served ZXing.Net.
using Xamarin.Forms;
using ZXing;

namespace ZXing.Net.Mobile.Forms
{
    public class ZXingScannerPage : ContentPage
    {
        public delegate void ScanResultDelegate(Result result);

        public event ScanResultDelegate OnScanResult;

        public bool IsScanning { get; set; }
        public bool IsAnalyzing { get; set; } = true;

        protected override void OnAppearing()
        {
            base.OnAppearing();
            IsScanning = true;
        }

        protected override void OnDisappearing()
        {
            IsScanning = false;
            base.OnDisappearing();
        }

        internal void SendScanResult(Result result)
        {
            if (IsScanning && IsAnalyzing) OnScanResult?.Invoke(result);
        }
    }
}
