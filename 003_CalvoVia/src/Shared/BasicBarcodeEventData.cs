namespace CalvoVia.Shared
{
    // a barcode read by the device's scanner, as MessagingCenter hands it on ("ONBARCODESCANNED") to the page on top
    public class BasicBarcodeEventData
    {
        public BasicBarcodeEventData(string bc_, bool beep_)
        {
            bc = bc_;
            beep = beep_;
        }

        public string bc;
        public bool beep;
    }
}
