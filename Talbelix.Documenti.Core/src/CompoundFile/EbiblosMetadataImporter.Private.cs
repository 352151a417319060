/*
 * Turns an eBiblos metadata XML document into document metadata plus an import report. Callers may
 * add preserved properties with AddPreservedProperty before calling BuildMetadata, which stores
 * them as JSON under PropertiesKey. The full source bytes always go into the custom entries as
 * Base64 under XmlKey. Bibliographic fields that are ambiguous or structured are not applied, and
 * neither are fields of multiple Bibliography elements; each such case adds a warning to the
 * report.
 */
using System.Globalization;
using System.Xml.Linq;
using System.Text.Json;
using System.Security.Cryptography;
using Talbelix.Documenti.Core;
using Talbelix.Documenti.Core.Import;

namespace CompoundFile;

internal sealed class EbiblosMetadataBuilder
{
    internal const string XmlKey = "talbelix.source.ebiblos.metadata-utf8-base64";
    internal const string PropertiesKey = "talbelix.source.ebiblos.rvf-properties-json";
    private readonly XDocument _xml;
    private readonly byte[] _source;
    private readonly List<EbiblosPreservedProperty> _properties = [];
    private readonly List<string> _warnings = [];
    private int _propertyBytes;
    private int _applied;
    /// <summary>
    /// Drops one leading U+FEFF so the reader starts at the XML content.
    /// </summary>
    internal static StringReader OpenTextReader(string text) => new(text.StartsWith('\uFEFF') ? text[1..] : text);
    public EbiblosMetadataBuilder(XDocument xml, byte[] source) { _xml = xml; _source = source; }
    /// <summary>
    /// The size c is the UTF-8 byte count of every string plus the raw binary length. The checks
    /// run before adding, so the 257th record throws, and with 262000 bytes already stored a c of
    /// 200 throws because only 144 remain. Binary data is kept as Base64 together with an uppercase
    /// hex SHA-256 digest.
    /// </summary>
    public void AddPreservedProperty(int n, int o, int t, string[] p, byte[]? binary=null) { int c=p.Sum(x=>System.Text.Encoding.UTF8.GetByteCount(x))+(binary?.Length??0); if(_properties.Count>=256||c>262144-_propertyBytes) throw new InvalidDataException("Proprietà originali eBiblos oltre il limite di conservazione di 256 KiB o 256 record."); _propertyBytes+=c; _properties.Add(new(n,o,t,p,binary is null?null:Convert.ToBase64String(binary),binary is null?null:Convert.ToHexString(SHA256.HashData(binary)))); }
    /// <summary>
    /// An absent title or creator comes back as an empty string, not null.
    /// </summary>
    public (string Title,string Creator,DocumentMetadata Metadata,EbiblosMetadataReport Report) BuildMetadata(string sha,bool balanced){
        // With several Bibliography elements b stays null, so F returns null for every field.
        var bs=_xml.Root!.Elements("Bibliography").ToArray(); var b=bs.Length==1?bs[0]:null; if(bs.Length>1) _warnings.Add("Bibliografie multiple: valori ambigui conservati nei metadati originali, senza sceglierne uno.");
        string? title=F("title"),creator=F("creator"),subject=F("subject"),description=F("description"),publisher=F("publisher"),copyright=F("copyright"),lang=F("language"); string? locale=null;
        // The tag is normalized through CultureInfo. A name that resolves to an empty culture
        // name, or one that is not found, leaves locale null and adds a warning.
        if(lang is not null){try{locale=CultureInfo.GetCultureInfo(lang.Trim()).Name;if(locale.Length==0)locale=null;}catch(CultureNotFoundException){locale=null;}if(locale is null)_warnings.Add("Lingua bibliografica non riconosciuta: valore originale conservato senza assegnare una lingua.");}
        // Counts the normalized locale, not the raw language, so an unrecognized language does not
        // count as applied.
        _applied=new[]{title,creator,subject,description,publisher,copyright,locale}.Count(x=>x is not null);
        // Root children other than Bibliography with attributes, children or non-blank text are
        // reported once per name as preserved only.
        var fields=_xml.Root.Elements().Where(e=>e.Name!=XName.Get("Bibliography")&&(e.HasElements||e.HasAttributes||!string.IsNullOrWhiteSpace(e.Value))).Select(e=>e.Name.ToString()).Distinct().ToList();
        var supported=new HashSet<string>{"title","creator","subject","description","publisher","copyright","language"}; if(bs.Any(e=> (!e.HasAttributes && e.Elements().Any(x=>!supported.Contains(x.Name.ToString()) && !string.IsNullOrWhiteSpace(x.Value))) || e.HasAttributes)) fields.Add("Bibliography: altri campi");
        // Ordinal sorting gives the custom keys a fixed order.
        var custom=new SortedDictionary<string,string>(StringComparer.Ordinal){["talbelix.recovery"]=balanced?"ebiblos-basic-format-experimental":"ebiblos-text-only-experimental",["talbelix.source.sha256"]=sha,[XmlKey]=Convert.ToBase64String(_source)}; if(_properties.Count>0) custom[PropertiesKey]=JsonSerializer.Serialize(_properties);
        var metadata=new DocumentMetadata(locale,subject,description,publisher,copyright,null,custom);
        return (title??string.Empty,creator??string.Empty,metadata,new(_applied,_source.Length,fields.AsReadOnly(),_properties.AsReadOnly(),_warnings.AsReadOnly()));
        // Returns null when the field is missing, blank, repeated, or has attributes or children,
        // and warns only on the last two cases. A value longer than 20000 characters throws.
        string? F(string name){var es=b?.Elements(name).ToArray()??[];if(es.Length==0)return null;if(es.Length!=1||es[0].HasElements||es[0].HasAttributes){_warnings.Add("Campo bibliografico "+name+" ambiguo o strutturato: conservato senza applicarlo.");return null;}string v=es[0].Value;if(v.Length>20000)throw new InvalidDataException("Campo bibliografico eBiblos oltre ventimila caratteri.");return string.IsNullOrWhiteSpace(v)?null:v;}
    }
}
