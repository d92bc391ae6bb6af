namespace Accounts
{
    // The body of UploadImage's POST: an inspection's image, with the client's token.
    public class Inspection_Obj
    {
        public string token { get; set; }
        public string insp_id { get; set; }
        public string name { get; set; }
        public string id { get; set; }
        public byte[] images { get; set; }
    }
}
