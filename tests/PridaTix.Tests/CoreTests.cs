/*
 * Checks two Core string helpers: turning an address's mailbox into a display name, and cutting
 * text between a start mark and an end mark.
 */
using Xunit;

namespace PridaTix.Tests
{
	public class CoreTests
	{
		[Fact]
		public void EmailToUserNameMakesNameFromMailbox()
		{
			// The leading space is dropped, the part before @ splits at '.', '-' and '_', and each
			// piece gets a capital letter.
			Assert.Equal("Ivan Petrov Sidorov X", Core.EmailToUserName(" ivan.petrov-sidorov_x@mail.example"));
			Assert.Equal("", Core.EmailToUserName("no-at-sign"));
			Assert.Equal("", Core.EmailToUserName(null));
		}

		[Fact]
		public void GetTextParamTakesTextBetweenMarks()
		{
			string page = "<span itemprop=\"description\">42</span> JournalName = \"diary\";";
			Assert.Equal("42", Core.GetTextParam(page, "<span itemprop=\"description\">", "<"));
			Assert.Equal("diary", Core.GetTextParam(page, "JournalName = \"", "\""));
			Assert.Equal("", Core.GetTextParam(page, "missing", "<"));
			Assert.Equal("", Core.GetTextParam(page, "42", "x"));
		}
	}
}
