/*
 * Encoding, RSA and symmetric-encryption helpers for producing and reading license data. RSA keys
 * are stored as XML through WriteRsaKeyXml and ReadRsaKeyXml. WrapSymmetricKey protects a
 * symmetric key and IV with RSA, and UnwrapSymmetricKey recovers them so the same algorithm can
 * decrypt dictionaries or strings. Bytes shown to people use grouped hex or a custom Base32,
 * chosen through EncodeBytes and DecodeText. Two static flags are shared by every caller:
 * UseCspProvider steers CreateRsaProvider, and RethrowErrors decides whether DeleteFileIfExists
 * throws or only logs.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using Oblatix.ManicTime.Server.Controllers.WebSite.Settings;

internal static class CryptoUtilities
{
	private const string Base32Alphabet = "23456789ABCDEFGHJKLMNPQRSTUVWXYZ";

	/// <summary>
	/// Defaults to true, so DeleteFileIfExists passes failures to its caller unless a caller turns
	/// this off.
	/// </summary>
	private static bool rethrowErrors = true;
	/// <summary>
	/// Defaults to false, so CreateRsaProvider first tries the plain constructor before falling
	/// back to a machine-key-store CSP.
	/// </summary>
	private static bool useCspProvider = false;

	public static bool RethrowErrors
	{
		get { return rethrowErrors; }
		set { rethrowErrors = value; }
	}

	public static bool UseCspProvider
	{
		get { return useCspProvider; }
		set { useCspProvider = value; }
	}

	/// <summary>
	/// Returns the hash remainder as decimal text. The remainder of hash % m lies between -(m-1)
	/// and m-1, and Math.Abs folds it into 0..m-1 for a positive modulus. A null input keeps hash
	/// at 0 and yields "0".
	/// </summary>
	public static string ComputeCheckDigit(string baseString)
	{
		int hash = 0;

		if (baseString != null)
		{
			// Since string.GetHashCode() returns different hash codes for different
			// .NET versions, we'll use our own hash algorithm
			hash = Djb2Hash(baseString);
		}

		hash = Math.Abs(hash % ControlFlowHelper.jmh(25));

		return hash.ToString(CultureInfo.InvariantCulture);
	}

	/// <summary>
	/// Copies baseString in its original order, skipping every character found in characterPool; a
	/// null baseString gives null rather than an empty string.
	/// </summary>
	public static string RemoveCharacters(string baseString, string characterPool)
	{
		if (baseString == null)
		{
			return null;
		}

		StringBuilder sb = new StringBuilder();

		for (int i = 0; i < baseString.Length; i++)
		{
			char c = baseString[i];

			if (characterPool.IndexOf(c, 0) >= 0)
			{
				continue;
			}

			sb.Append(c);
		}

		return sb.ToString();
	}

    public static byte[] ReadBase64Element(XmlReader rd)
    {
        string text = rd.ReadElementString();
        // Characters in the resource pool are stripped from the element text before Base64
        // decoding, so the element text may contain them.
        return Convert.FromBase64String(RemoveCharacters(text, StringResources.GetString(38398)));
    }

    /// <summary>
    /// Same as the overload above, but ReadElementString(elementName) also checks that the current
    /// element has the given name.
    /// </summary>
    public static byte[] ReadBase64Element(XmlReader rd, string elementName)
    {
        string text = rd.ReadElementString(elementName);
        return Convert.FromBase64String(RemoveCharacters(text, StringResources.GetString(38383)));
    }

    public static void WriteBase64Element(XmlWriter wr, string elementName, byte[] buf)
    {
        wr.WriteElementString(elementName, Convert.ToBase64String(buf));
    }

    /// <summary>
    /// Always writes Modulus and Exponent, and adds the six private CRT values only when
    /// includePrivate is true, so a public-only export can still be read back by ReadRsaKeyXml.
    /// </summary>
    public static void WriteRsaKeyXml(RSACryptoServiceProvider rsa, XmlWriter wr, string elementName, bool includePrivate)
    {
        RSAParameters parameters = rsa.ExportParameters(includePrivate);
        wr.WriteStartElement(elementName);
        WriteBase64Element(wr, "Modulus", parameters.Modulus);
        WriteBase64Element(wr, "Exponent", parameters.Exponent);
        if (includePrivate)
        {
            WriteBase64Element(wr, "P", parameters.P);
            WriteBase64Element(wr, "Q", parameters.Q);
            WriteBase64Element(wr, "DP", parameters.DP);
            WriteBase64Element(wr, "DQ", parameters.DQ);
            WriteBase64Element(wr, "InverseQ", parameters.InverseQ);
            WriteBase64Element(wr, "D", parameters.D);
        }
        wr.WriteEndElement();
    }

    /// <summary>
    /// Accepts child elements in any order. An element left out stays null in RSAParameters, and
    /// ImportParameters then decides whether the set is usable. Any unknown child name throws
    /// before any key material is imported.
    /// </summary>
    public static void ReadRsaKeyXml(RSACryptoServiceProvider rsa, XmlReader rd, string elementName)
    {
        RSAParameters parameters = new RSAParameters();

        rd.ReadStartElement(elementName);

        // ReadBase64Element consumes the whole child element, which moves the reader forward so
        // this loop ends at the parent's end tag.
        while (rd.IsStartElement())
        {
            switch (rd.Name)
            {
                case "Modulus":
                    parameters.Modulus = ReadBase64Element(rd);
                    break;
                case "D":
                    parameters.D = ReadBase64Element(rd);
                    break;
                case "DQ":
                    parameters.DQ = ReadBase64Element(rd);
                    break;
                case "DP":
                    parameters.DP = ReadBase64Element(rd);
                    break;
                case "Q":
                    parameters.Q = ReadBase64Element(rd);
                    break;
                case "P":
                    parameters.P = ReadBase64Element(rd);
                    break;
                case "InverseQ":
                    parameters.InverseQ = ReadBase64Element(rd);
                    break;
                case "Exponent":
                    parameters.Exponent = ReadBase64Element(rd);
                    break;
                default:
                    throw new InvalidOperationException(string.Format("Element name {0} was not expected", rd.Name));
            }
        }

        rd.ReadEndElement();
        rsa.ImportParameters(parameters);
    }

    /// <summary>
    /// Writes two uppercase hex digits per byte and a space before each even index except the
    /// first, grouping two bytes at a time: {0x01, 0x02, 0xAB} becomes "0102 AB".
    /// </summary>
    public static string FormatBytesHex(byte[] data)
    {
        StringBuilder sb = new StringBuilder();
        
        int dataIndex = 0;
        
        while (dataIndex < data.Length)
        {
            if (dataIndex > 0 && dataIndex % 2 == 0)
            {
                sb.Append(" ");
            }

            sb.Append(data[dataIndex].ToString("X02", CultureInfo.InvariantCulture));

            dataIndex = dataIndex + 1;
        }

        return sb.ToString();
    }

    /// <summary>
    /// Strips the characters in the resource pool, then parses pairs of hex digits in order. For
    /// example, "0102AB" gives {0x01, 0x02, 0xAB}. A null or odd-length remainder throws
    /// FormatException.
    /// </summary>
    public static byte[] ParseHexString(string encodedData)
    {
        string text = RemoveCharacters(encodedData, StringResources.GetString(38093));

        if (text == null || text.Length % 2 != 0)
        {
            throw new FormatException("Data size is not divisible by 17");
        }            

        byte[] data = new byte[text.Length / 2];

        int dataIndex = 0;

        for (int i = 0; i < text.Length; i = i + 2)
        {
            string hexData = text.Substring(i, 2);

            data[dataIndex] = byte.Parse(hexData, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture);
            dataIndex += 1;
        }

        return data;
    }

    /// <summary>
    /// Packs bits least-significant first. bitPosition marks the end of the next 5-bit window,
    /// counted from bit 0 of the current byte. Above 8, the window spans into the next byte; at 8,
    /// it is the top 5 bits; below 8, it lies inside the byte. Example {0x01, 0x02}: the low 5 bits
    /// of 0x01 give 1 ('3'). The top 3 bits of 0x01 plus the low 2 bits of 0x02 give 16 ('J'). Bits
    /// 2 to 6 of 0x02 give 0 ('2'), and its top bit gives 0 ('2'). The result is "3J22".
    /// </summary>
    public static string EncodeBase32(byte[] data)
    {
        StringBuilder sb = new StringBuilder();
        char separator = (char)ControlFlowHelper.jmh(38);

        int bitPosition = 5;
        int dataIndex = 0;

        while (dataIndex < data.Length)
        {
            byte charIndex;

            if (bitPosition > 8)
            {
                // Takes the remaining high bits of the current byte. When another byte exists, the
                // OR fills the upper positions of the 5-bit index from that byte's low bits;
                // otherwise the index is padded with zeros.
                charIndex = (byte)(data[dataIndex++] >> (bitPosition - 5));

                if (dataIndex != data.Length)
                {
                    charIndex = (byte)(((byte)(data[dataIndex] << (16 - bitPosition)) >> 3) | charIndex);
                }

                bitPosition -= 3;
            }
            else if (bitPosition == 8)
            {
                charIndex = (byte)(data[dataIndex++] >> 3);
                bitPosition -= 3;
            }
            else
            {
                // The shift left and byte cast drop the bits above the window, and the shift right
                // drops the bits below it, leaving the 5 bits in the range from bitPosition-5 up
                // to bitPosition.
                charIndex = (byte)((byte)(data[dataIndex] << (8 - bitPosition)) >> 3);
                bitPosition += 5;
            }

            sb.Append(Base32Alphabet[charIndex]);

            // Since the separator itself counts toward the length, a separator follows every 4
            // symbols: after symbols 4, 8, 12 and so on.
            int groupLength = sb.Length + 1;

            if (groupLength > 0 && groupLength % 5 == 0)
            {
                sb.Append(separator);
            }
        }

        // A separator added after the last group is removed, so "3J22" is returned without a
        // trailing separator.
        if (sb.Length > 0 && sb[sb.Length - 1] == separator)
        {
            sb.Remove(sb.Length - 1, 1);
        }

        return sb.ToString();
    }

    /// <summary>
    /// Reverses EncodeBase32. It strips the pool characters and upper-cases the text, then keeps
    /// floor(chars * 5 / 8) bytes, dropping the padding bits. For "3J22", bits = 1 | 16 &lt;&lt; 5
    /// = 513 and result[0] = 1. The shift leaves 2 bits, two '2' symbols add 0 each, and result[1]
    /// = 2, giving back {0x01, 0x02}.
    /// </summary>
    public static byte[] DecodeBase32(string data)
    {
        data = RemoveCharacters(data, StringResources.GetString(38745));
        data = data.ToUpper();

        int length = data.Length * 5 / 8;
        byte[] result = new byte[length];

        // Two symbols carry 10 bits, which fill one byte, so the first byte is built directly from
        // them without the loop.
        if (data.Length < 3)
        {
            result[0] = (byte)(Base32Alphabet.IndexOf(data[0]) | Base32Alphabet.IndexOf(data[1]) << 5);
            return result;
        }

        int bits = Base32Alphabet.IndexOf(data[0]) | Base32Alphabet.IndexOf(data[1]) << 5;
        int bitCount = 10;
        int charIndex = 2;

        for (int i = 0; i < result.Length; i++)
        {
            result[i] = (byte)bits;
            bits = bits >> 8;
            bitCount -= 8;

            // Refills 5 bits at a time until at least 8 are buffered or the text runs out. Each
            // new symbol goes above the bits already held, which matches the encoder's
            // low-bits-first order.
            while (bitCount < 8 && charIndex < data.Length)
            {
                bits = bits | Base32Alphabet.IndexOf(data[charIndex++]) << bitCount;
                bitCount += 5;
            }
        }

        return result;
    }

    /// <summary>
    /// Base32Custom selects the Base32 form, and every other TextEncoding value falls through to
    /// grouped hex; DecodeText below makes the same choice, so the two must be called with the same
    /// value.
    /// </summary>
    public static string EncodeBytes(byte[] data, TextEncoding encoding)
    {            
        if (encoding == TextEncoding.Base32Custom)
        {
            return EncodeBase32(data);
        }

        return FormatBytesHex(data);
    }

    public static byte[] DecodeText(string data, TextEncoding encoding)
    {
        if (encoding == TextEncoding.Base32Custom)
        {
            return DecodeBase32(data);    
        }
        
        return ParseHexString(data);                
    }

    /// <summary>
    /// Always makes a 512-bit key. Unless UseCspProvider is set, it tries the plain constructor and
    /// swallows any exception. A null result then falls back to a CSP with the machine key store,
    /// which is only attempted on Windows; elsewhere it throws InvalidOperationException.
    /// </summary>
    public static RSACryptoServiceProvider CreateRsaProvider()
    {
        RSACryptoServiceProvider rsa = null;

        if (!UseCspProvider)
        {
            try
            {
                rsa = new RSACryptoServiceProvider(512);
            }
            catch
            {
            }
        }

        if (rsa == null)
        {
            bool isWindows = RuntimeInformation.IsOSPlatform(OSPlatform.Windows);

            if (!isWindows)
            {
                throw new InvalidOperationException("RSA Provider 512 key size is not supported.");
            }

            CspParameters cspp = new CspParameters();
            cspp.Flags = CspProviderFlags.UseMachineKeyStore;
            rsa = new RSACryptoServiceProvider(512, cspp);
        }

        return rsa;
    }        

    /// <summary>
    /// Hashes with SHA-1 and signs the hash. VerifyData repeats the same hash and passes the same
    /// null identifier, so a signature made here verifies there.
    /// </summary>
    public static byte[] SignData(RSACryptoServiceProvider rsa, byte[] rawData)
    {
        SHA1 sha1 = SHA1.Create();
        byte[] hash = sha1.ComputeHash(rawData);

        return rsa.SignHash(hash, null);
    }

    public static bool VerifyData(RSACryptoServiceProvider rsa, byte[] rawData, byte[] signedData)
    {
        SHA1 sha1 = SHA1.Create();
        byte[] hash = sha1.ComputeHash(rawData);
        
        return rsa.VerifyHash(hash, null, signedData);
    }

    // Encrypts the session key and initialization vector with the RSA key and returns them as a Base64 string
    public static string WrapSymmetricKey(RSACryptoServiceProvider rsa, SymmetricAlgorithm symmetricAlgorithm)
    {
        // Passing false selects PKCS#1 v1.5 padding, and UnwrapSymmetricKey must decrypt with the
        // same setting.
        byte[] encryptedSessionKey = rsa.Encrypt(symmetricAlgorithm.Key, false);
        byte[] encryptedAlgorithmIV = rsa.Encrypt(symmetricAlgorithm.IV, false);

        // Without this, you cannot decrypt the data later
        int encryptedSessionKeyLength = encryptedSessionKey.Length;

        // Layout: a 4-byte length and the encrypted key, then a 4-byte length and the encrypted
        // IV, with BitConverter using the machine's byte order. With a 512-bit RSA key, each
        // ciphertext is 64 bytes, making 4 + 64 + 4 + 64 = 136 bytes, or 184 Base64 characters.
        MemoryStream ms = new MemoryStream();

        // Writes the (encrypted) key length as an integer
        ms.Write(BitConverter.GetBytes(encryptedSessionKeyLength), 0, 4);
        // Writes the (encrypted) key content after that
        ms.Write(encryptedSessionKey, 0, encryptedSessionKey.Length);

        int encryptedAlgorithmIVLength = encryptedAlgorithmIV.Length;
        ms.Write(BitConverter.GetBytes(encryptedAlgorithmIVLength), 0, 4);
        ms.Write(encryptedAlgorithmIV, 0, encryptedAlgorithmIV.Length);
        ms.Flush();

        return Convert.ToBase64String(ms.ToArray());
    }

    // Decryption
    public static void UnwrapSymmetricKey(RSACryptoServiceProvider rsa, SymmetricAlgorithm symmetricAlgorithm, string encryptedData)
    {
        // Reads the fields in the order WrapSymmetricKey wrote them. The RSA instance must hold
        // the private key matching the one used to wrap.
        byte[] data = Convert.FromBase64String(encryptedData);
        MemoryStream ms = new MemoryStream(data);

        byte[] buf = new byte[4];
        // Reads the first 4 bytes of the input stream, i.e. the (encrypted) symmetricAlgorithm key length
        ms.Read(buf, 0, 4);
        int encryptedSessionKeySize = BitConverter.ToInt32(buf, 0);
        byte[] encryptedSessionKey = new byte[encryptedSessionKeySize];
        ms.Read(encryptedSessionKey, 0, encryptedSessionKeySize);

        ms.Read(buf, 0, 4);
        int encryptedAlgorithmIVSize = BitConverter.ToInt32(buf, 0);
        byte[] encryptedAlgorithmIV = new byte[encryptedAlgorithmIVSize];
        ms.Read(encryptedAlgorithmIV, 0, encryptedAlgorithmIV.Length);

        // Setting Key and IV here changes the caller's algorithm instance, which then decrypts
        // data made with the original key.
        symmetricAlgorithm.Key = rsa.Decrypt(encryptedSessionKey, false);
        symmetricAlgorithm.IV = rsa.Decrypt(encryptedAlgorithmIV, false);
    }

    // Encrypts the entries of a hashtable as XML elements
    public static byte[] EncryptDictionary(SymmetricAlgorithm alg, Hashtable hashTable)
    {            
        // The plaintext is XML with a GeneratedLicense root and one element per entry, named by
        // the key's ToString and holding the value's ToString. Hashtable enumeration order is not
        // fixed, so the element order can vary.
        MemoryStream ms = new MemoryStream();
        CryptoStream cs = new CryptoStream(ms, alg.CreateEncryptor(), CryptoStreamMode.Write);
        XmlTextWriter sw = new XmlTextWriter(cs, Encoding.UTF8);

        sw.WriteStartElement("GeneratedLicense");

        IDictionaryEnumerator myEnumerator = hashTable.GetEnumerator();
        while (myEnumerator.MoveNext())
        {                
            DictionaryEntry xx = (DictionaryEntry)myEnumerator.Current;
            sw.WriteElementString(xx.Key.ToString(), xx.Value.ToString());                                                
        }

        sw.WriteEndElement();
        // Closing the writer first flushes its text into the CryptoStream. Closing the
        // CryptoStream then writes the final padded block and closes ms. ToArray still returns the
        // bytes after the MemoryStream is closed.
        sw.Close();
        cs.Close();
        ms.Flush();

        return ms.ToArray();
    }

    // Decrypts XML elements into a hashtable
    public static Hashtable DecryptDictionary(SymmetricAlgorithm alg, byte[] encryptedData)
    {
        Hashtable h = new Hashtable();

        using (MemoryStream msDecrypt = new MemoryStream(encryptedData))
        {
            // Create a CryptoStream out of the MemoryStream 
            // containing the encrypted data stream.
            using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, alg.CreateDecryptor(),
                CryptoStreamMode.Read))
            {
                // Read the decrypted elements from the decrypting stream 
                using (XmlTextReader sw = new XmlTextReader(csDecrypt, XmlNodeType.Element, null))
                {
                    sw.ReadStartElement("GeneratedLicense");

                    while (sw.IsStartElement())
                    {
                        h[sw.Name] = sw.ReadElementString();
                    }

                    sw.ReadEndElement();
                }
            }

        }
        return h;
    }

    /// <summary>
    /// Each call builds a new encryptor and encrypts the whole UTF-8 byte array in one
    /// TransformFinalBlock, so padding is added once at the end.
    /// </summary>
    public static byte[] EncryptString(SymmetricAlgorithm alg, string input)
    {
        byte[] inputBytes = Encoding.UTF8.GetBytes(input);

        return alg.CreateEncryptor().TransformFinalBlock(inputBytes, 0, inputBytes.Length);
    }
    
    public static string DecryptString(SymmetricAlgorithm alg, byte[] data)
    {
        byte[] tempBuffer = alg.CreateDecryptor().TransformFinalBlock(data, 0, data.Length);
        
        return Encoding.UTF8.GetString(tempBuffer);
    }

    [Obsolete("BinaryFormatter is obsolete on .net 5")]
    internal static string ReadEmbeddedResourceEntry(Assembly parentAssembly, Type type)
    {
        string assemblyName = parentAssembly.GetName().Name;
        string resName = assemblyName + ".licenses";

        string licenseString = null;

        Stream sourceStream = parentAssembly.GetManifestResourceStream(resName);

        if (sourceStream == null)
        {
            resName = assemblyName + ".compiled";
            sourceStream = parentAssembly.GetManifestResourceStream(resName);
        }

        if (sourceStream != null)
        {
            IFormatter formatter = new BinaryFormatter();
            object[] objArray = formatter.Deserialize(sourceStream) as object[];

            if (objArray != null)
            {
                Hashtable licenseTable = objArray[1] as Hashtable;

                if (licenseTable != null)
                {
                    foreach (DictionaryEntry de in licenseTable)
                    {
                        String key = de.Key as string;

                        if (key != null)
                        {
                            key = key.Trim();

                            if (key.IndexOf(type.FullName) == 0)
                            {
                                licenseString = de.Value as string;
                                break;
                            }
                        }
                    }
                }
            }

            // The stream is closed only on the path where a resource was found; when neither name
            // exists there is nothing to close.
            sourceStream.Close();
        }

        return licenseString;
    }

    /// <summary>
    /// When RethrowErrors is true, any exception from the existence check or the delete is rethrown
    /// unchanged. Otherwise the message and path are formatted into TextDefaults.Header and logged
    /// under the TextDefaults.Footer title.
    /// </summary>
    internal static void DeleteFileIfExists(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception ex)
        {
            if (RethrowErrors)
            {
                throw;
            }

            string msg = string.Format(TextDefaults.Header, ex.Message, path);
            LogTraceMessage(TextDefaults.Footer, msg);
        }
    }

    /// <summary>
    /// Writes only when the process is not user-interactive, so interactive sessions produce no
    /// trace output from here.
    /// </summary>
    internal static void LogTraceMessage(string title, string msg)
    {
        if (!Environment.UserInteractive)
        {
            Trace.WriteLine(title + " WARNING: " + msg);
        }
    }

    /// <summary>
    /// Prefers the path reported by the license context's ITypeResolutionService.
    /// Path.GetDirectoryName returns null for a null path, which also sends a missing service path
    /// down the fallbacks: the type's assembly location, then the AppDomain base directory.
    /// </summary>
    internal static string GetAssemblyDirectory(LicenseContext context, Type type)
    {
        string directory = null;

        if (context != null && type != null)
        {
            ITypeResolutionService res = (ITypeResolutionService)context.GetService(typeof(ITypeResolutionService));
            if (res != null)
            {
                directory = res.GetPathOfAssembly(type.Assembly.GetName());
                directory = Path.GetDirectoryName(directory);
            }
        }

        if (directory == null)
        {
            // null if context is null or if no service support
            if (type != null)
            {
                directory = Path.GetDirectoryName(type.Assembly.Location);
            }
            else
            {
                directory = AppDomain.CurrentDomain.BaseDirectory;
            }
        }
        return directory;
    }

    /// <summary>
    /// The reference check makes two nulls, or the same array, equal. A single null is unequal, and
    /// otherwise the arrays are compared by length and then byte by byte, stopping at the first
    /// difference.
    /// </summary>
    internal static bool ByteArraysEqual(byte[] bits, byte[] hash)
    {
        if (bits == hash)
        {
            return true;
        }

        if ((bits == null) || (hash == null))
        {
            return false;
        }

        if (bits.Length != hash.Length)
        {
            return false;
        }

        for (int i = 0; i < bits.Length; i++)
        {
            if (bits[i] != hash[i])
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Mixes each byte as v = v * 33 XOR byte, with int overflow wrapping, then reduces the result
    /// by the ControlFlowHelper.jmh(4) modulus before narrowing to UInt16.
    /// </summary>
    internal static UInt16 ComputeChecksum16(byte[] valData)
    {
        int v = ControlFlowHelper.jmh(40);

        for (int i = 0; i < valData.Length; i++)
        {
            byte currByte = valData[i];

            v = ((v << 5) + v) ^ currByte;
        }

        v %= ControlFlowHelper.jmh(4);

        return (UInt16)v;
    }
    
    /// <summary>
    /// Applies the same multiply-by-33 and XOR step to UTF-16 characters instead of bytes. It gives
    /// the same value on every .NET version, which ComputeCheckDigit depends on.
    /// </summary>
    static int Djb2Hash(string text)
    {
        int hash32 = ControlFlowHelper.jmh(40);

        for (int p = 0; p < text.Length; p++)
        {
            char c = text[p];

            hash32 = ((hash32 << 5) + hash32) ^ c;
        }

        return hash32;
    }
}
