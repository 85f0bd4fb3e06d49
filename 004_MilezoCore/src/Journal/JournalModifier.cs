using Milezo.Core.Accounting;
using Milezo.Core.Records;

namespace Milezo.Core.Journal;

// TODO(issue 5): skeleton so that Core compiles; the journal helper writes the behaviour.
public sealed class JournalModifier
{
	public JournalModifier(JournalDatabase journal, ServerClock clock) { }

	public Dictionary<string, string>? RequestContext { get; set; }
	public ExtrdRuntime? Extrd { get; set; }
	public string CurrentUnikey { get; private set; } = "";

	public static byte DfnFun(bool fullAccuracy, bool commaNumbers) => throw new NotImplementedException();
	public static string TimeStampOf(ServerClock clock) => throw new NotImplementedException();
	public bool AddOpToFile(int month, DocRecord doc, bool append, string user, byte dfn) => throw new NotImplementedException();
	public DocRecord ReadDoc0(int month, long pos) => throw new NotImplementedException();
	public DocRecord? ReadDoc0OrNull(int month, long pos) => throw new NotImplementedException();
	public void WriteDoc(int month, long pos, DocRecord doc) => throw new NotImplementedException();
	public string ReStamp(string comment, string key, string user) => throw new NotImplementedException();
	public void RemakeGroupMembers(int month, long pos) => throw new NotImplementedException();
}
