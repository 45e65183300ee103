using Xunit;

namespace BraleLio.Tests
{
	public class SignInTests : JobTest
	{
		[Fact]
		public void StartOpensLogin ()
		{
			Assert.StartsWith ("== Login", Screen = Phone.Screen ());
			Assert.Contains ("txtUsername:", Screen);
			Assert.Contains ("txtPassword:", Screen);
			Assert.Contains ("txtAccount:", Screen);
			Assert.Contains ("btnLogin: \"Login\"", Screen);
		}

		[Fact]
		public void SignInShowsOpenFolder ()
		{
			SignIn ("bob", "bob123");
			Assert.StartsWith ("== FolderDisplay \" Open\"", Screen);
			Assert.Contains ("Logging in...", Screen);
			Assert.Contains ("URGENT - Server room is overheating", Screen);
		}
	}
}
