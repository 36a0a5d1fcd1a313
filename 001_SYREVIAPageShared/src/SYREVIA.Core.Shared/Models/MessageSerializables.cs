/*
 * MessageOut wraps any payload object with an acknowledgement id and a type string; Photo and
 * Signature each hold a name and the file contents as a string.
 */
using System;

namespace SYREVIA.Core.Shared.Models
{
    public class MessageOut
    {
        public int AckId { get; set; }
        public string Type { get; set; }
        public object Message { get; set; }
    }

    public class Photo
    {
        public string name { get; set; }
        public string bytes { get; set; }
    }
    
    public class Signature
    {
        public string name { get; set; }
        public string bytes { get; set; }
        public string extension { get; set; }
    }
}
