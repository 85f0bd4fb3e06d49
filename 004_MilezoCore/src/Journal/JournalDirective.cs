using Milezo.Core.Box;
using Milezo.Core.Trees;

namespace Milezo.Core.Journal;

// TODO(issue 5): skeleton so that Core compiles; the journal helper writes the behaviour.
public sealed class JournalDirective
{
	public JournalDirective(JournalDatabase journal, ServerDateContext date, RightsTable rights, CasTree? casTree, RequestHeader header) { }

	public List<string> Run(string s, RightsEntry entry) => throw new NotImplementedException();
}
