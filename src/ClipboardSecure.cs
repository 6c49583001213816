/*
 * Reads text from the Windows clipboard, enciphers or deciphers it with Rijndael, and puts the
 * result back on the clipboard. Main parses the command line into ClipboardSecureArguments and
 * takes one of two paths. Deciphering parses clipboard hex into bytes and decrypts them through a
 * read-mode CryptoStream; enciphering turns each clipboard char into two bytes, encrypts them
 * through a write-mode CryptoStream, and writes lowercase hex back. Both paths share one static
 * MemoryStream and one RijndaelManaged instance, so openStreamSecure must run before readToEnd and
 * closeStreamSecure after it. The IV and key used are printed to the console or shown in a
 * ClipboardSecureNotice window.
 */
using System;
using System.IO;
using System.Drawing;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Diagnostics;

namespace Hotmail.dalnotor_.Crypto
{
	#region COMMAND LINE APPLICATION - ClipboardSecure class
	public class ClipboardSecure
	{
		/// <summary>
		/// Set once at the start of Main; openStreamSecure reads its flags and byte arrays to
		/// choose the IV and key.
		/// </summary>
		private static ClipboardSecureArguments _clipArgs;
		/// <summary>
		/// Supplies the IV and key when no option gives them. Because the same instance both builds
		/// the transform and is printed or shown, the reported values are the ones actually used.
		/// </summary>
		private static RijndaelManaged _RM = new RijndaelManaged();
		/// <summary>
		/// Holds ciphertext on both paths. Deciphering fills it from the clipboard before reading;
		/// enciphering receives the encrypter's output and is then rewound to read it out.
		/// </summary>
		private static MemoryStream _clipStream = new MemoryStream();
		/// <summary>
		/// Only the reader or only the writer is created in a run, depending on the mode.
		/// </summary>
		private static CryptoStream _clipCryptoReader;
		private static CryptoStream _clipCryptoWriter;

		/// <summary>
		/// Routes Debug output to the console and flushes each write.
		/// </summary>
		static ClipboardSecure()
		{
			Debug.Listeners.Add(new TextWriterTraceListener(Console.Out));
			Debug.AutoFlush = true;
		}

		private static object _clipboardData
		{
			get
			{
				// Returns the clipboard string when text or Unicode text is present, otherwise an
				// empty string, so the casts to string in Main always see a string.
				IDataObject _iDataObject = Clipboard.GetDataObject();
				if (_iDataObject.GetDataPresent(DataFormats.Text)
					|| _iDataObject.GetDataPresent(DataFormats.UnicodeText))
					return _iDataObject.GetData("System.String", true);
				else
					return string.Empty;
			}
			set
			{
				// Passing true keeps the data on the clipboard after the process exits.
				Clipboard.SetDataObject(value, true);
			}
		}

		/// <summary>
		/// Clipboard access and the WinForms notice window both need a single-threaded apartment.
		/// </summary>
		[STAThread]
		public static void Main(string[] args)
		{
			_clipArgs = new ClipboardSecureArguments( args );

			// The constructor rejects -de together with -en, so at most one branch runs; with
			// neither, Main does nothing.
			if (_clipArgs[ "-de" ])
			{   // Decipher
				// Two hex digits per byte, so "0a1b" becomes {0x0A, 0x1B}.
				byte[] _buff = _clipArgs.ConvertFromString((string)_clipboardData, System.Globalization.NumberStyles.HexNumber);
				_clipStream.Write( _buff, 0, _buff.Length );
				_clipStream.Flush();
				// Rewinds so the decrypting reader starts at the first ciphertext byte.
				_clipStream.Seek( 0, SeekOrigin.Begin );

				openStreamSecure( true );
				// Decrypted output is never longer than the ciphertext, so a slice of the
				// ciphertext length holds all of it in the first pass. The bytes are then paired
				// back into chars.
				_clipboardData = _clipArgs.ConvertFromBytes( readToEnd( true, _buff.Length ) );
				closeStreamSecure( true );
			}
			else
			if (_clipArgs[ "-en" ])
			{   // Encipher
				// Each char becomes two bytes, low byte first, so "AB" becomes 41 00 42 00.
				byte[] _buff = _clipArgs.ConvertFromString((string)_clipboardData);
				openStreamSecure( false );
				_clipCryptoWriter.Write( _buff, 0, _buff.Length );
				// FlushFinalBlock writes the last padded block into _clipStream. The stream is
				// read before the writer is closed, because closing the CryptoStream also closes
				// _clipStream.
				_clipCryptoWriter.FlushFinalBlock();
				_clipStream.Seek( 0, SeekOrigin.Begin );
				// Ciphertext becomes two lowercase hex digits per byte, the same format the -de
				// branch parses.
				_clipboardData = _clipArgs.ConvertFromBytes( readToEnd( false, (int)_clipStream.Length ), "x2" );
				closeStreamSecure( false );
			}
		}

		// Close Secure Stream
		private static void closeStreamSecure( bool accessorRead )
		{
			// Closing the CryptoStream also closes the shared _clipStream.
			if (accessorRead)
				_clipCryptoReader.Close();
			else
				_clipCryptoWriter.Close();
		}

		// Open Secure Stream
		private static void openStreamSecure( bool accessorRead )
		{
			// With -conf, both values come from the config file. Otherwise -iv and -key are
			// checked one at a time, and each falls back to the RijndaelManaged instance's own
			// value.
			byte[] _IV;
			byte[] _Key;

			if (_clipArgs[ "-conf" ])
			{   // configration start
				_IV = _clipArgs.IV;
				_Key = _clipArgs.Key;
			}
			else
			{   // configration end
				if (_clipArgs[ "-iv" ])
					_IV = _clipArgs.IV;
				else
					_IV = _RM.IV;

				if (_clipArgs[ "-key" ])
					_Key = _clipArgs.Key;
				else
					_Key = _RM.Key;
			}	// if then elseif end

			// Both modes wrap the same _clipStream; read mode decrypts what is already in it,
			// write mode encrypts into it.
			if (accessorRead)
				_clipCryptoReader = new CryptoStream( _clipStream
					, _RM.CreateDecryptor(_Key, _IV), CryptoStreamMode.Read );
			else
				_clipCryptoWriter = new CryptoStream( _clipStream
					, _RM.CreateEncryptor(_Key, _IV), CryptoStreamMode.Write );

			// With -cons, the algorithm object and both values are written to the console.
			// Otherwise Application.Run blocks until the notice window is closed, so the cipher
			// work and the clipboard update wait for the user.
			if (_clipArgs[ "-cons" ])
			{   // console message display if then start
				Console.WriteLine( _RM );
				Console.WriteLine( "  IV="
					+ _clipArgs.ConvertFromBytes( _IV, "x2" ) );
				Console.WriteLine( "  Key="
					+ _clipArgs.ConvertFromBytes( _Key, "x2" ) );
			}
			else
			{
				Application.Run( new ClipboardSecureNotice(
					_clipArgs.ConvertFromBytes( _IV, "x2" )
					, _clipArgs.ConvertFromBytes( _Key, "x2" )
					) );
			}	// if then elseif end
		}

		/// <summary>
		/// Reads the stream in slices of count bytes. Each pass allocates count*loop bytes, copies
		/// what was kept so far, and reads up to count bytes into the next slice. For example, with
		/// count 16 the second pass allocates 32 bytes and reads into offsets 16 to 31. The loop
		/// stops at the first read that returns 0. A buffer is only kept when its read returned
		/// more than 0 bytes, and it is cut after the last byte read.
		/// </summary>
		private static byte[] readToEnd( bool accessorRead, int count )
		{
			int _cnt = 0;
			int _loop = 0;
			// This empty array is returned as is when the very first read yields nothing.
			byte[] _rtnByte = new byte[ 0 ];

			do
			{
				_loop++;
				// The new buffer is one slice longer than the previous one, and the bytes kept so
				// far are copied to its front.
				byte[] _tmpByte = new byte[ count * _loop ];
				if (_loop > 1)
					_rtnByte.CopyTo( _tmpByte, 0 );

				// In read mode the bytes come out decrypted; otherwise they are the raw ciphertext
				// in _clipStream.
				if (accessorRead)
					_cnt = _clipCryptoReader.Read( _tmpByte, count * (_loop - 1), count );
				else
					_cnt = _clipStream.Read( _tmpByte, count * (_loop - 1), count );

				// On the encipher path with a 32-byte stream and count 32, the first pass keeps 32
				// bytes. The second pass reads 0, so the 32-byte result is returned unchanged.
				if (_cnt > 0)
				{
					_rtnByte = _tmpByte;
					Array.Resize( ref _rtnByte, count * (_loop - 1) + _cnt );
				}
			}
			while (_cnt > 0);

			return _rtnByte;
		}
	}
	#endregion

	#region COMMAND LINE APPLICATION - ClipboardSecureArguments class
	/// <summary>
	/// Parses and holds the command-line flags and the IV and key bytes. It also holds the
	/// text-to-bytes and bytes-to-text conversions that Main uses for clipboard data.
	/// </summary>
	public class ClipboardSecureArguments
	{
		// Member Field
		private bool _argsDecipher = false;		// -de
		private bool _argsEncipher = false;		// -en
		/// <summary>
		/// IV and Key stay null until -iv, -key or a successful -conf sets them; the indexer
		/// reports -iv and -key as present by non-null.
		/// </summary>
		public byte[] IV;						// -iv
		public byte[] Key;						// -key
		private bool _argsConfig = false;		// -conf
		private bool _argsConsole = false;		// -cons
		/// <summary>
		/// Set after parsing and after each indexer write, and cleared again by summaryArgsFlag.
		/// </summary>
		private bool _argsMemberSet = false;	// arguments unmodify status

		#region Constractor
		/// <summary>
		/// Options are case-insensitive and may start with '-' or '/'. -de and -en match exactly,
		/// while -iv, -key, -conf and -cons match by prefix. Giving both -de and -en throws in
		/// either order, as do an unknown option or no arguments.
		/// </summary>
		public ClipboardSecureArguments(string[] args)
		{
			if (args.Length > 0)
			{	// Set Arguments Start
				for (int _loop = 0; _loop < args.Length; _loop++)
				{
					if (args[ _loop ].ToLower() == "-de" || args[ _loop ].ToLower() == "/de")	// -de
					{
						if (_argsEncipher)
							throw( new ArgumentException( "Invalid -de verb sequence" ) );
						_argsDecipher = true;
					}
					else
					if (args[ _loop ].ToLower() == "-en" || args[ _loop ].ToLower() == "/en")	// -en
					{
						if (_argsDecipher)
							throw( new ArgumentException( "Invalid -en verb sequence" ) );
						_argsEncipher = true;
					}
					else
					if (args[ _loop ].ToLower().StartsWith( "-iv" ) || args[ _loop ].ToLower().StartsWith( "/iv" ))	// -iv
					{
						// Once -conf has loaded values, a later -iv or -key throws.
						if (_argsConfig)
							throw( new ArgumentException( "Invalid -iv option sequence" ) );
						// Remove(0, 4) drops "-iv" plus one separator char, so "-iv=00ff" yields
						// {0x00, 0xFF}.
						IV = ConvertFromString(
							args[ _loop ].Remove( 0, 4 ), System.Globalization.NumberStyles.HexNumber );
					}
					else
					if (args[ _loop ].ToLower().StartsWith( "-key" ) || args[ _loop ].ToLower().StartsWith( "/key" ))	// -key
					{
						if (_argsConfig)
							throw( new ArgumentException( "Invalid -key option sequence" ) );
						// Remove(0, 5) drops "-key" plus one separator char.
						Key = ConvertFromString(
							args[ _loop ].Remove( 0, 5 ), System.Globalization.NumberStyles.HexNumber );
					}
					else
					if (args[ _loop ].ToLower().StartsWith( "-conf" ) || args[ _loop ].ToLower().StartsWith( "/conf" ))	// -conf
					{
						// -conf refuses to override an IV or key already given on the command
						// line.
						if (IV != null || Key != null)
							throw( new ArgumentException( "Invalid option sequence of -conf"
								+ (IV != null ? " -iv" : "" ) + (Key != null ? " -key" : "" ) ) );
						// If a config entry is missing or is not valid hex, the conversion throws.
						// The saved values are then restored and _argsConfig stays false, so Main
						// falls back to -iv, -key or the generated values.
						byte[] _IV = IV;
						byte[] _Key = Key;
						try
						{
							IV = ConvertFromString(
								System.Configuration.ConfigurationSettings.AppSettings[ "IV" ], System.Globalization.NumberStyles.HexNumber );
							Key = ConvertFromString(
								System.Configuration.ConfigurationSettings.AppSettings[ "Key" ], System.Globalization.NumberStyles.HexNumber );
							_argsConfig = true;
						}
						catch (Exception)
						{
							IV = _IV;
							Key = _Key;
							_argsConfig = false;
						}
					}
					else
					if (args[ _loop ].ToLower().StartsWith( "-cons" ) || args[ _loop ].ToLower().StartsWith( "/cons" ))	// -cons
						_argsConsole = true;
					else	// Unknown Option	
					{
						throw( new ArgumentException( "Invalid command argument (" + args[ _loop ] + ")" ) );
					}
				}

				_argsMemberSet = true;
			}	// Set Arguments End
			else	// non argument
				throw( new ArgumentException( "No command argument" ) );
		}
		#endregion

		// Property of indexed element
		public bool this[string index]
		{
			get
			{
				bool _rtn = false;

				// Each index must start with '-' or '/', and it is matched by the same rules as
				// the command line.
				if (index[ 0 ] == '-' || index[ 0 ] == '/')
				{
					if (index.ToLower() == "-de" || index.ToLower() == "/de")	// -de
						_rtn = _argsDecipher;
					else
					if (index.ToLower() == "-en" || index.ToLower() == "/en")	// -en
						_rtn = _argsEncipher;
					else
					if (index.ToLower().StartsWith( "-iv" ) || index.ToLower().StartsWith( "/iv" ))	// -iv
					{
						if (IV != null)
							_rtn = true;
					}
					else
					if (index.ToLower().StartsWith( "-key" ) || index.ToLower().StartsWith( "/key" ))	// -key
					{
						if (Key != null)
							_rtn = true;
					}
					else
					if (index.ToLower().StartsWith( "-conf" ) || index.ToLower().StartsWith( "/conf" ))	// -conf
						_rtn = _argsConfig;
					else
					if (index.ToLower().StartsWith( "-cons" ) || index.ToLower().StartsWith( "/cons" ))	// -cons
						_rtn = _argsConsole;
					else	// Unknown Option	
						throw( new ArgumentException( "Not supported index argument (" + index + ")" ) );
				}
				else	// non argument	
					throw( new ArgumentException( "Incorrect index argument syntax" + index + ")" ) );

				// Reading any flag clears the pending change marker.
				summaryArgsFlag();
				return _rtn;
			}

			set
			{
				if (index[ 0 ] == '-' || index[ 0 ] == '/')
				{
					if (index.ToLower() == "-de" || index.ToLower() == "/de")	// -de
					{
						if (value && _argsEncipher)
							throw( new ArgumentException( "Wrong set property access of -de" ) );
						_argsDecipher = value;
					}
					else
					if (index.ToLower() == "-en" || index.ToLower() == "/en")	// -en
					{
						if (value && _argsDecipher)
							throw( new ArgumentException( "Wrong set property access of -en" ) );
						_argsEncipher = value;
					}
					else
					if (index.ToLower().StartsWith( "-iv" ) || index.ToLower().StartsWith( "/iv" ))	// -iv
					{
						// For -iv and -key, the hex comes from the index string itself, and value
						// only guards against an active -conf. For example, this["-iv=00ff"] =
						// true sets IV to {0x00, 0xFF}.
						if (value && _argsConfig)
							throw( new ArgumentException( "Wrong set property access of -iv" ) );
						IV = ConvertFromString(
							index.Remove( 0, 4 ), System.Globalization.NumberStyles.HexNumber );
					}
					else
					if (index.ToLower().StartsWith( "-key" ) || index.ToLower().StartsWith( "/key" ))	// -key
					{
						if (value && _argsConfig)
							throw( new ArgumentException( "Wrong set property access of -key" ) );
						Key = ConvertFromString(
							index.Remove( 0, 5 ), System.Globalization.NumberStyles.HexNumber );
					}
					else
					if (index.ToLower().StartsWith( "-conf" ) || index.ToLower().StartsWith( "/conf" ))	// -conf
					{   // IV and/or Key already specified , return fault
						// Setting -conf to false changes nothing; setting it to true follows the
						// same load-and-restore steps as the constructor.
						if (value)
						{
							if (IV != null || Key != null)
								throw( new ArgumentException( "Wrong set property access of -conf" ) );
							// already, copy the member
							byte[] _IV = IV;
							byte[] _Key = Key;
							try
							{
								IV = ConvertFromString(
									System.Configuration.ConfigurationSettings.AppSettings[ "IV" ], System.Globalization.NumberStyles.HexNumber );
								Key = ConvertFromString(
									System.Configuration.ConfigurationSettings.AppSettings[ "Key" ], System.Globalization.NumberStyles.HexNumber );
								_argsConfig = value;
							}
							catch (Exception)
							{
								IV = _IV;
								Key = _Key;
								_argsConfig = false;
							}
						}
					}
					else
					if (index.ToLower().StartsWith( "-cons" ) || index.ToLower().StartsWith( "/cons" ))	// -cons
						_argsConsole = value;
					else	// Unknown Option	
						throw( new ArgumentException( "Not supported index argument (" + index + ")" ) );
				}
				else	// non argument	
					throw( new ArgumentException( "Incorrect index argument syntax" + index + ")" ) );

				_argsMemberSet = true;		// _args member accessed
				summaryArgsFlag();
			}
		}

		#region Converter member method

		/// <summary>
		/// NumberStyles.None selects the wide-character conversion.
		/// </summary>
		public byte[] ConvertFromString( string textVector )
			{ return ConvertFromString( textVector, System.Globalization.NumberStyles.None ); }
		/// <summary>
		/// With None, each char becomes two bytes, low first. With HexNumber, each pair of digits
		/// becomes one byte. For an odd-length hex string, the final Substring call throws.
		/// </summary>
		public byte[] ConvertFromString( string textVector, System.Globalization.NumberStyles textStyle )
		{
			byte[] _rtn;
			if (textStyle == System.Globalization.NumberStyles.None)
				_rtn = new byte[ textVector.Length * 2 ];
			else
			if (textStyle == System.Globalization.NumberStyles.HexNumber)
				_rtn = new byte[ textVector.Length / 2 ];
			else
				throw ( new ArgumentException( "Invalid argument value of textStyle ("
								+ textStyle + ")" ) );

			for (int _loop = 0; _loop < textVector.Length; )
			{
				if (textStyle == System.Globalization.NumberStyles.None)
				{   // convert from Widw Charactor string
					_rtn[ _loop * 2 + 0 ] = System.Convert.ToByte( textVector[ _loop ] & 0xFF );
					_rtn[ _loop * 2 + 1 ] = System.Convert.ToByte( textVector[ _loop ] >> 8 );
					_loop ++;
				}
				else	// textStyle == System.Globalization.NumberStyles.HexNumber
				{   // convert from Hexadecimal string
					_rtn[ _loop / 2 ] = byte.Parse(
						textVector.Substring( _loop, 2 ), textStyle );
					_loop += 2;
				}
			}

			return _rtn;
		}

		public string ConvertFromBytes( byte[] binVectors )
			{ return ConvertFromBytes( binVectors, string.Empty ); }
		/// <summary>
		/// With an empty format, bytes are paired low then high into one char, so {0x41, 0x00}
		/// gives "A", and a trailing odd byte is dropped. With "x2", each byte becomes two
		/// lowercase hex digits, so 0x0A gives "0a".
		/// </summary>
		public string ConvertFromBytes( byte[] binVectors, string binFormat )
		{
			string _rtn = string.Empty;
			int _loop = 0;
			char _conv = '_';
			foreach (byte _binVector in binVectors)
			{
				if (binFormat == string.Empty)
				{   // convert to wide charactor
					if (_loop % 2 == 0)
						_conv = System.Convert.ToChar( _binVector );
					else
					{
						_conv |= System.Convert.ToChar( _binVector << 8 );
						_rtn += _conv;
					}

					_loop ++;
				}
				else
				{   // convert to Hexadecimal string
					_rtn += _binVector.ToString( binFormat );
				}
			}

			return _rtn;
		}

		#endregion

		#region private method

		private void summaryArgsFlag() { summaryArgsFlag( true ); } 
		/// <summary>
		/// Only resets _argsMemberSet once it has been set; styleSymbol selects between two
		/// branches that do nothing.
		/// </summary>
		private void summaryArgsFlag( bool styleSymbol )
		{
			if (_argsMemberSet)
			{	// unmodify => modify , member data Accessed

				if (styleSymbol)
				{   // -de/-en=$(IV) -key=$(Key)
				}
				else
				{   // /de/en=$(IV) /key=$(Key)
				}
				_argsMemberSet = false;		// unmodify tag write
			}
		}

		#endregion

	}
	#endregion

	#region COMMAND LINE APPLICATION - ClipboardSecureNotice class
	/// <summary>
	/// A small window that shows the hex IV and key in read-only text boxes, with an image and
	/// gradient labels drawn beside them.
	/// </summary>
	public class ClipboardSecureNotice : Form
	{
		private	string _noticeIV;
		private	string _noticeKey;
		private Bitmap _bmpKey;
		/// <summary>
		/// The gradient spans only a 4 by 9 pixel span, so it repeats across the label text.
		/// </summary>
		private Brush _brushLinear = new System.Drawing.Drawing2D.LinearGradientBrush(
									 new Point(0, 0), new Point(4, 9), Color.Pink, Color.Brown);
		private System.Drawing.Font _fontTahoma9 =
						new Font(new FontFamily( "Tahoma" ), 9, FontStyle.Regular, GraphicsUnit.Point);
		private System.Drawing.Font _fontTahoma9b =
						new Font(new FontFamily( "Tahoma" ), 9, FontStyle.Bold, GraphicsUnit.Point);

		public ClipboardSecureNotice( string hexIV, string hexKey )
		{
			_noticeIV = hexIV;
			_noticeKey = hexKey;
		}

		protected override void OnLoad( EventArgs e )
		{
			System.Resources.ResourceManager _resourceManager
				 = new System.Resources.ResourceManager( "CryptoEdit", GetType().Assembly );
			// OnPaint draws this bitmap on every repaint.
			_bmpKey = (Bitmap)_resourceManager.GetObject( "j0386760.jpg" );

			Text = "IV:" + _noticeIV;
			BackColor = Color.White;
			Height = 100;
			Width = 280;

			TextBox _txbIV  = new TextBox();
			_txbIV.Font = _fontTahoma9;
			_txbIV.Location = new Point( -1 + 36, 2 + 2 );
			_txbIV.ReadOnly = true;
			_txbIV.Text = _noticeIV;
			_txbIV.Height = _fontTahoma9.Height;
			_txbIV.Width = Width - 45;
			TextBox _txbKey  = new TextBox();
			_txbKey.Font = _fontTahoma9;
			// The key box sits one font height plus 6 pixels below the IV box.
			_txbKey.Location = new Point( -1 + 36, 2 + _fontTahoma9.Height + 6 + 2 );
			_txbKey.ReadOnly = true;
			_txbKey.Text = _noticeKey;
			_txbKey.Height = _fontTahoma9.Height;
			_txbKey.Width = Width - 45;

			// OnResize addresses the boxes by index, so the IV box must be added first and the key
			// box second.
			Controls.Add( _txbIV );
			Controls.Add( _txbKey );
			base.OnLoad(e);
		}

		protected override void OnResize( EventArgs e )
		{
			// Setting Height and Width in OnLoad raises a resize before the boxes exist; this
			// check skips that case.
			if (Controls.Count > 1)
			{
				Controls[ 0 ].Width = Width - 45;
				Controls[ 1 ].Width = Width - 45;
			}
		}

		protected override void OnPaint( PaintEventArgs e )
		{
			Graphics g = e.Graphics;
			// The image is drawn at 18 percent of its size in the top-left corner, so a 100 by 80
			// bitmap is drawn at 18 by 14.4.
			RectangleF _rectImg = new RectangleF( 0, 0, 0.18f * _bmpKey.Width, 0.18f *_bmpKey.Height );
			RectangleF _rectSrc = new RectangleF( 0, 0, _bmpKey.Width, _bmpKey.Height );
			g.DrawImage( _bmpKey, _rectImg, _rectSrc, GraphicsUnit.Pixel );
			g.DrawString( "IV:", _fontTahoma9b, _brushLinear, new PointF( 13, 6 ) );
			g.DrawString( "Key:", _fontTahoma9b, _brushLinear, new PointF( 5, 12 + _fontTahoma9b.Height ) );
		}
	}
	#endregion
}
