namespace CalvoVia.Shared
{
    // An upload of the older "jm5xml" message protocol, sent as JSON: the device's IDs and up to two attachments, an
    // image and a text, each with its name and file type; the image belongs to a group (ImageGroup) under its own
    // reference (ImageRef), and ImageDelete "true" asks the server to remove that image. DynamicPage's photo groups
    // queue one as syrevia_PHOTOGROUPITEM for each photo taken (the base64 JPG) and each photo removed.
    public class XML_MESSAGE
    {
        /// <summary>
        /// Every argument is a string and is taken by position, so two swapped arguments still
        /// compile. Callers must keep this exact order. Flags such as imageDelete and both
        /// Compressed values are strings as well, not bools.
        /// </summary>
        public XML_MESSAGE(string messageID, string id1, string id2, string id3, string ids,
            string imageData, string imageName, string imageGroup, string imageRef, string imageType, string imageDelete,
            string imageComment, string imageCompressed,
            string textData, string textName, string textType, string textCompressed,
            string reference, string format)
        {
            MessageID = messageID;
            ID1 = id1;
            ID2 = id2;
            ID3 = id3;
            IDs = ids;
            ImageData = imageData;
            ImageName = imageName;
            ImageGroup = imageGroup;
            ImageRef = imageRef;
            ImageType = imageType;
            ImageDelete = imageDelete;
            ImageComment = imageComment;
            ImageCompressed = imageCompressed;
            TextData = textData;
            TextName = textName;
            TextType = textType;
            TextCompressed = textCompressed;
            Reference = reference;
            Format = format;
        }

        /// <summary>
        /// Every property stays settable after construction, so a queued message can still be
        /// changed before it is sent.
        /// </summary>
        public string MessageID { get; set; }
        public string ID1 { get; set; }
        public string ID2 { get; set; }
        public string ID3 { get; set; }
        public string IDs { get; set; }
        public string ImageData { get; set; }
        public string ImageName { get; set; }
        public string ImageGroup { get; set; }
        public string ImageRef { get; set; }
        public string ImageType { get; set; }
        /// <summary>
        /// This is a string rather than a bool. Per the class comment, "true" is the value that
        /// asks for removal, so the exact text matters.
        /// </summary>
        public string ImageDelete { get; set; }
        public string ImageComment { get; set; }
        public string ImageCompressed { get; set; }
        public string TextData { get; set; }
        public string TextName { get; set; }
        public string TextType { get; set; }
        public string TextCompressed { get; set; }
        public string Reference { get; set; }
        public string Format { get; set; }
    }
}
