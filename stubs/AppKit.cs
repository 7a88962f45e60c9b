// Stand-in for TELTATRO.AppKit, the maker's application kit, which can't be had here. It holds only
// the members that the licensing kit calls.
using System;
using TELTATRO.CoreKit;

namespace TELTATRO.AppKit
{
  public class Application
  {
    public static Application Shared { get; } = new Application();

    public IProductConfiguration ProductConfiguration { get; set; }

    /// <summary>The running product's version, from its configuration.</summary>
    public Version Version
    {
      get { return new Version(ProductConfiguration.AssemblyVersion); }
    }
  }
}
