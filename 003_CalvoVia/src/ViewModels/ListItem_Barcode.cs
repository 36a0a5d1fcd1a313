/*
 * View-model row for one scanned barcode. The constructor copies every argument into a property,
 * carrying the barcode's scan time, location, status, image sources, colours and two texts.
 */
using System;
using CalvoVia.ViewModels;
using Xamarin.Forms;

namespace CalvoVia.Shared
{
    // one scanned barcode in a dynamic screen's barcode list
    public class ListItem_Barcode : BaseViewModel
    {
        /// <summary>
        /// All fourteen arguments are required. scanTime arrives as a non-null DateTime but is
        /// stored in a nullable property, and SortID is not among the arguments, so it starts at 0.
        /// </summary>
        public ListItem_Barcode(string barcode, DateTime scanTime, double latitude, double longitude, DateTime? locationTime, int status,
            string leftImageSource, string rightImageSource, string barcodeBGColour, string barcodeFGColour, string text1, string text2,
            Color rowBGColour, Color rowSelectedBGColour)
        {
            Barcode = barcode;
            ScanTime = scanTime;
            Latitude = latitude;
            Longitude = longitude;
            LocationTime = locationTime;
            Status = status;
            LeftImageSource = leftImageSource;
            RightImageSource = rightImageSource;
            BarcodeBGColour = barcodeBGColour;
            BarcodeFGColour = barcodeFGColour;
            Text1 = text1;
            Text2 = text2;
            RowBGColour = rowBGColour;
            RowSelectedBGColour = rowSelectedBGColour;
        }

        public string Barcode { get; set; }
        private DateTime? _scanTime;
        /// <summary>
        /// ScanTime is the only property routed through BaseViewModel's SetProperty with a backing
        /// field; every other property is a plain auto-property.
        /// </summary>
        public DateTime? ScanTime { get { return _scanTime; } set { SetProperty(ref _scanTime, value); } }
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public DateTime? LocationTime { get; set; }
        public int Status { get; set; }
        public string LeftImageSource { get; set; }
        public string RightImageSource { get; set; }
        /// <summary>
        /// The barcode colours are kept as strings, while the row colours are Xamarin.Forms Color
        /// values.
        /// </summary>
        public string BarcodeBGColour { get; set; }
        public string BarcodeFGColour { get; set; }
        public string Text1 { get; set; }
        public string Text2 { get; set; }
        /// <summary>
        /// SortID is set only after construction; until it is assigned, every row holds 0.
        /// </summary>
        public int SortID { get; set; }
        public Color RowBGColour { get; set; }
        public Color RowSelectedBGColour { get; set; }
    }
}
