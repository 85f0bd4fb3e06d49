namespace Milezo.Core.Box;

// TODO(issue 3): skeleton so that Core compiles; the transport helper writes the behaviour.
public sealed partial class BoxProcessor
{
    private bool ProcessFile(string file) => throw new NotImplementedException();
}
