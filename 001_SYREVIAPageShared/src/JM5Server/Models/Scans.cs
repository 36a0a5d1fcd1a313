/*
 * Data shapes for a scan record: one action at a time, made by a depot, vehicle and driver,
 * carrying scanned barcodes, photos, an optional signature, a status code and a target depot.
 * Barcode gives each scanned code its own status and time.
 */
using SYREVIA.Core.Shared.Models;
using System.Collections.Generic;

namespace JM5Server.Models
{
    public class Scans
    {
        public string action { get; set; }
        public long time { get; set; }
        public string depot { get; set; }
        public string vehicle { get; set; }
        public string driver { get; set; }
        public List<Barcode> barcodes { get; set; }
        public List<Photo> photos { get; set; }
        public Signature signature { get; set; }
        public string status_code { get; set; }
        public string to_depot { get; set; }
        public bool home_delivery { get; set; }
    }

    public class Barcode
    {
        public string barcode { get; set; }
        public int status { get; set; }
        public long time { get; set; }
    }
}
