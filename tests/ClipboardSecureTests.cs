/*
 * Tests a clipboard enciphering program on Linux from outside and inside. Text goes onto the
 * clipboard through xclip, the program assembly runs under mono to encipher it in place, the
 * clipboard must then hold lowercase hex, and deciphering must restore the text. Further tests
 * construct the argument parser and notice form directly.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.Drawing;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Xunit;

namespace Hotmail.dalnotor_.Crypto.Tests
{
	#region ClipboardSecure tests - one class, so the shared clipboard is never used in parallel
	public class ClipboardSecureTests
	{
		// Runs a program to its end and returns what it printed.
		private static string run( string fileName, string arguments, string input = null )
		{
			ProcessStartInfo _info = new ProcessStartInfo( fileName, arguments );
			_info.UseShellExecute = false;
			// Input and captured output are exclusive: a call that feeds input returns an empty
			// string.
			_info.RedirectStandardInput = input != null;
			_info.RedirectStandardOutput = input == null;
			using (Process _process = Process.Start( _info ))
			{
				if (input != null)
				{
					_process.StandardInput.Write( input );
					// Closing stdin ends the input, so a reader such as xclip -i can finish and
					// exit.
					_process.StandardInput.Close();
				}
				string _output = input == null ? _process.StandardOutput.ReadToEnd() : string.Empty;
				_process.WaitForExit();
				// A nonzero exit fails the test here, before any output is returned.
				Assert.Equal( 0, _process.ExitCode );
				return _output;
			}
		}

		private static string program( string arguments )
			{ return run( "mono", "\"" + typeof( ClipboardSecure ).Assembly.Location + "\" " + arguments ); }

		[Fact]
		public void EnciphersTheClipboardToHexAndDeciphersItBack()
		{
			run( "xclip", "-selection clipboard -i", "Secret text 42" );
			string _printed = program( "-en -cons" );
			// The IV is 32 hex digits and the key 64; if either is missing, Groups[1].Value is
			// empty and an empty option is passed on.
			string _iv = Regex.Match( _printed, "IV=([0-9a-f]{32})" ).Groups[ 1 ].Value;
			string _key = Regex.Match( _printed, "Key=([0-9a-f]{64})" ).Groups[ 1 ].Value;
			// The enciphered clipboard must be one or more groups of 32 lowercase hex digits.
			Assert.Matches( "^([0-9a-f]{32})+$", run( "xclip", "-selection clipboard -o" ) );

			// In process, so that the clipboard text is read whole, NUL characters included.
			ClipboardSecure.Main( new[] { "-de", "-cons", "-iv=" + _iv, "/key=" + _key } );
			Assert.Equal( "Secret text 42", Clipboard.GetText() );
		}

		[Fact]
		public void EnciphersAndDeciphersWithTheConfiguredIvAndKey()
		{
			// Opens the assembly's own .config to compare with what -conf prints.
			KeyValueConfigurationCollection _settings = ConfigurationManager.OpenExeConfiguration(
				typeof( ClipboardSecure ).Assembly.Location ).AppSettings.Settings;
			run( "xclip", "-selection clipboard -i", "Configured text 7" );
			string _printed = program( "-en -conf -cons" );
			Assert.Contains( "IV=" + _settings[ "IV" ].Value, _printed );
			Assert.Contains( "Key=" + _settings[ "Key" ].Value, _printed );
			Assert.Matches( "^([0-9a-f]{32})+$", run( "xclip", "-selection clipboard -o" ) );

			// Slash options are accepted the same as dash options.
			program( "/de /conf /cons" );
			Assert.Equal( "Configured text 7", run( "xclip", "-selection clipboard -o" ) );
		}

		[Fact]
		public void RefusesWrongArguments()
		{
			Assert.Throws<ArgumentException>( () => new ClipboardSecureArguments( new string[ 0 ] ) );
			Assert.Throws<ArgumentException>( () => new ClipboardSecureArguments( new[] { "-en", "-x" } ) );
			Assert.Throws<ArgumentException>( () => new ClipboardSecureArguments( new[] { "-en", "/de" } ) );
			Assert.Throws<ArgumentException>( () => new ClipboardSecureArguments( new[] { "-de", "-en" } ) );
			// Putting -conf after -iv is refused, and the message names the two options in that
			// order.
			Assert.Equal( "Invalid option sequence of -conf -iv", Assert.Throws<ArgumentException>(
				() => new ClipboardSecureArguments( new[] { "-en", "-iv=00", "-conf" } ) ).Message );
		}

		[Fact]
		public void ReadsIvAndKeyAsHex()
		{
			// Option names ignore case, and values follow "=" or ":"; "0aff" parses as two bytes,
			// 0x0a and 0xff.
			ClipboardSecureArguments _args = new ClipboardSecureArguments( new[] { "/DE", "-iv=0aff", "-key:10" } );
			Assert.True( _args[ "-de" ] );
			Assert.Equal( new byte[] { 0x0a, 0xff }, _args.IV );
			Assert.Equal( new byte[] { 0x10 }, _args.Key );
			// Non-hex digits give FormatException, not ArgumentException.
			Assert.Throws<FormatException>( () => new ClipboardSecureArguments( new[] { "-en", "-iv=zz" } ) );
		}

		[Fact]
		public void NoticeShowsIvAndKeyAndPaintsItsPicture()
		{
			using (ClipboardSecureNotice _notice = new ClipboardSecureNotice( "00ff", "11ee" ))
			using (Bitmap _shot = new Bitmap( 280, 100 ))
			{
				_notice.Show();
				Assert.Equal( "IV:00ff", _notice.Text );
				Assert.Equal( "00ff", _notice.Controls[ 0 ].Text );
				Assert.Equal( "11ee", _notice.Controls[ 1 ].Text );
				// Painting is checked only for not throwing.
				_notice.DrawToBitmap( _shot, new Rectangle( 0, 0, 280, 100 ) );
			}
		}
	}
	#endregion
}
