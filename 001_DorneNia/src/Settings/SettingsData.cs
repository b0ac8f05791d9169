/*
 * Two small data-contract records, a name/URL pair and a title/body pair, each serializing its two
 * string members in the fixed DataMember order 0 then 1.
 */
using System.Runtime.Serialization;

namespace DorneNia.Settings
{
    [DataContract]
    public sealed class VendorLink
    {
        [DataMember(Order = 0)] public string Name { get; set; }
        [DataMember(Order = 1)] public string Url { get; set; }
        public VendorLink() { }
        public VendorLink(string name, string url) { Name = name; Url = url; }
    }

    [DataContract]
    public sealed class TipItem
    {
        [DataMember(Order = 0)] public string Title { get; set; }
        [DataMember(Order = 1)] public string Body { get; set; }
        public TipItem() { }
        public TipItem(string title, string body) { Title = title; Body = body; }
    }
}
