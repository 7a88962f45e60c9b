// Stand-in for TELTATRO.ConsoleKit, the maker's console application kit, which can't be had here.
// It holds only the members that the licensing kit and its example call.
using System;
using TELTATRO.CoreKit;

namespace TELTATRO.ConsoleKit
{
  public abstract class ConsoleApplication
  {
    public string Title
    {
      get { return Console.Title; }
      set { Console.Title = value; }
    }

    public IProductConfiguration ProductConfiguration { get; set; }

    public virtual string RegistryRoot
    {
      get { return @"Software\" + ProductConfiguration.Company + @"\" + ProductConfiguration.ProductTitle; }
    }

    /// <summary>Runs the application and returns its exit code.</summary>
    public abstract int Run(string[] args);
  }
}
