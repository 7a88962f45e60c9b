// Stand-in for TELTATRO.XmlKit, the maker's XML kit, which can't be had here. It holds the base of
// the licensing kit's data files: a plain XML file of named values at a Url.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using TELTATRO.CoreKit;

namespace TELTATRO.XmlKit
{
  public abstract class XmlDataFile
  {
    readonly Url mUrl;
    readonly string mRootName;
    readonly Dictionary<string, string> mValues = new Dictionary<string, string>();

    /// <summary>Loads the file at url, or starts with no values where no file is there yet.</summary>
    protected XmlDataFile(Url url, string rootName)
    {
      mUrl = url;
      mRootName = rootName;
      if (url.DoesFileExist())
      {
        foreach (var element in XDocument.Load(url.ToFileSystemPath()).Root.Elements())
        {
          mValues[element.Name.LocalName] = element.Value;
        }
      }
    }

    protected string GetValue(string name)
    {
      string value;
      return mValues.TryGetValue(name, out value) ? value : string.Empty;
    }

    protected void SetValue(string name, string value)
    {
      mValues[name] = value ?? string.Empty;
    }

    public void Save()
    {
      var path = mUrl.ToFileSystemPath();
      Directory.CreateDirectory(Path.GetDirectoryName(path));
      new XElement(mRootName, mValues.Select(v => new XElement(v.Key, v.Value))).Save(path);
    }

    public void Delete()
    {
      if (mUrl.DoesFileExist())
      {
        File.Delete(mUrl.ToFileSystemPath());
      }
      mValues.Clear();
    }
  }
}
