// Stand-in for TELTATRO.ConsoleAsyncKit, the maker's asynchronous console application kit, which
// can't be had here. It holds only the members that the licensing kit calls.
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TELTATRO.ConsoleKit;
using TELTATRO.CoreKit;

namespace TELTATRO.ConsoleAsyncKit
{
  public abstract class AsyncConsoleApplication : ConsoleApplication
  {
    string[] mArguments = new string[0];

    public ExecContext ExecContext { get; private set; }

    public override int Run(string[] args)
    {
      mArguments = args;
      return RunAsync(CancellationToken.None).GetAwaiter().GetResult();
    }

    protected abstract Task<int> RunAsync(CancellationToken cancellationToken);

    protected void InitExecContext(CancellationToken cancellationToken)
    {
      ExecContext = new ExecContext();
    }

    /// <summary>Whether the arguments hold "-name" or "/name", case ignored.</summary>
    protected bool ContainsArgument(string name)
    {
      return mArguments.Any(a => string.Equals(a, "-" + name, StringComparison.OrdinalIgnoreCase)
        || string.Equals(a, "/" + name, StringComparison.OrdinalIgnoreCase));
    }
  }
}
