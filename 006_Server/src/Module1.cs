/*
 * Helpers for a web service. Text and SOAP bodies are packed into UTF-8 streams, with status set
 * on the current WCF web operation's outgoing response, so those methods need an active
 * WebOperationContext. A registry API logging flag is read once and then cached in the ded and dec
 * fields. Domain credentials are checked through a PrincipalContext. WriteKeyFile decodes a
 * base64url exponent and modulus and writes a binary per-user key file, with WriteIntLittleEndian
 * encoding each integer field. The remaining members are pointer pass-throughs and builders of
 * strings from char pointers.
 */
using System;
using System.Diagnostics;
using System.DirectoryServices.AccountManagement;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Security;
using System.ServiceModel.Web;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using Microsoft.Win32;

internal partial class Module1
{
    /// <summary>
    /// Hands back the pointer it receives, unchanged and never dereferenced; the other
    /// ReturnUintPointer variants do the same.
    /// </summary>
    internal static unsafe uint* ReturnUintPointer(uint* _Arg)
    {
        return _Arg;
    }

    internal static unsafe uint* ReturnUintPointerB(uint* _Arg)
    {
        return _Arg;
    }

    internal static unsafe uint* ReturnUintPointerC(uint* _Arg)
    {
        return _Arg;
    }

    internal static unsafe void EmptyUintStub(uint* _Ptr)
    {
    }

    internal static unsafe uint* ReturnUintPointerD(uint* _Arg)
    {
        return _Arg;
    }

    internal static unsafe uint* ReturnUintPointerE(uint* _Arg)
    {
        return _Arg;
    }

    internal static int GetConstantTwelve()
    {
        return 12;
    }

    /// <summary>
    /// True only when _Left sorts strictly before _Right; a null _Left throws, because CompareTo is
    /// called on it.
    /// </summary>
    internal static bool IsLessThan(IComparable _Left, IComparable _Right)
    {
        return _Left.CompareTo(_Right) < 0;
    }

    /// <summary>
    /// The count comes in as a ulong, but the string constructor takes an int, so counts above
    /// int.MaxValue are rejected. A count of 5 copies the first five chars at _src.
    /// </summary>
    internal static unsafe string CreateStringFromChars(char* _src, ulong _count)
    {
        if (_count > int.MaxValue)
        {
            throw new ArgumentOutOfRangeException("Size of string exceeds INT_MAX.");
        }
        return new string(_src, 0, (int)_count);
    }

    /// <summary>
    /// Reads the char pointer stored at _from_object. A null stored pointer gives null; otherwise
    /// chars are copied up to the first null char.
    /// </summary>
    internal static unsafe string ReadStringFromPointer(char** _from_object)
    {
        char* text = *_from_object;
        if (text == null)
        {
            return null;
        }
        return new string(text);
    }

    internal static Stream WriteWebResponseText(string sContent, HttpStatusCode status)
    {
        OutgoingWebResponseContext response = WebOperationContext.Current.OutgoingResponse;
        response.StatusCode = status;
        // Forbidden gets its own description; every status other than OK and Forbidden is
        // described as "Error".
        switch (status)
        {
            case HttpStatusCode.OK:
                response.StatusDescription = "OK";
                break;
            case HttpStatusCode.Forbidden:
                response.StatusDescription = "Valid session required";
                break;
            default:
                response.StatusDescription = "Error";
                break;
        }
        response.ContentType = "text/plain";
        // Single quotes become double quotes, so {'a':1} is sent as {"a":1}.
        sContent = sContent.Replace("'", "\"");
        MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(sContent));
        stream.Position = 0L;
        return stream;
    }

    internal static Stream BuildSoapOtpResponse(string strDetail, bool bOutcome)
    {
        string content = null;
        OutgoingWebResponseContext response = WebOperationContext.Current.OutgoingResponse;
        // The HTTP status is always 200; bOutcome changes only the description, resCode and where
        // strDetail is placed.
        response.StatusCode = HttpStatusCode.OK;
        response.StatusDescription = bOutcome ? "OK" : "Error";
        response.ContentType = "text/xml";
        try
        {
            StringBuilder envelope = new StringBuilder();
            envelope.Append("<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:tfa=\"http://tfa.service.example/\">");
            envelope.Append("<soapenv:Header/>");
            envelope.Append("<soapenv:Body>");
            envelope.Append("<tfa:GetOTPResponse>");
            envelope.Append(string.Format("<resCode>{0}</resCode>", bOutcome ? "success" : "failure"));
            // On success msgText is fixed and strDetail goes into the OTP element; on failure
            // strDetail becomes msgText and no OTP element is written.
            envelope.Append(string.Format("<msgText>{0}</msgText>", bOutcome ? "OTP Generated Successfully" : strDetail));
            if (bOutcome)
            {
                envelope.Append(string.Format("<OTP>{0}</OTP>", strDetail));
            }
            envelope.Append("</tfa:GetOTPResponse>");
            envelope.Append("</soapenv:Body>");
            envelope.Append("</soapenv:Envelope>");
            // strDetail is inserted into the text without escaping, so a value holding markup such
            // as "<" makes Parse throw, and the catch below then returns a plain-text exception
            // report instead.
            XDocument document = XDocument.Parse(envelope.ToString());
            StringBuilder output = new StringBuilder();
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.OmitXmlDeclaration = true;
            settings.Indent = true;
            XmlWriter writer = XmlWriter.Create(output, settings);
            document.Save(writer);
            writer.Close();
            content = output.ToString();
        }
        catch (Exception ex)
        {
            response.ContentType = "text/plain";
            content = string.Format("Exception {0}: {1}{2}{3}", ex.GetType().ToString(), ex.Message, Environment.NewLine, ex.StackTrace);
        }
        MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(content));
        stream.Position = 0L;
        return stream;
    }

    /// <summary>
    /// ded is a once-flag claimed by the first call of IsApiLoggingEnabled; dec holds the cached
    /// logging result.
    /// </summary>
    private static int ded;
    private static bool dec;

    internal static bool IsApiLoggingEnabled()
    {
        // Only the caller that swaps ded from 0 to 1 reads the registry. Every later caller
        // returns dec as it stands, even while that first read is still running, so it may still
        // be false then.
        if (Interlocked.CompareExchange(ref ded, 1, 0) == 0)
        {
            RegistryKey key = Registry.LocalMachine.OpenSubKey("Software\\GalteMex\\API Service", false);
            if (key != null)
            {
                if (key.GetValue("APILogging") != null)
                {
                    // The value is cast to a byte array, and a nonzero first byte enables logging;
                    // a non-binary value makes the cast throw. A missing key or value leaves dec
                    // false.
                    dec = ((byte[])key.GetValue("APILogging"))[0] != 0;
                }
                key.Dispose();
            }
        }
        return dec;
    }

    internal static bool ValidateDomainCredentials(string username, string password)
    {
        PrincipalContext context = null;
        int separator = username.IndexOf('\\');
        try
        {
            if (separator != -1)
            {
                context = new PrincipalContext(ContextType.Domain, username.Substring(0, separator));
                return context.ValidateCredentials(username.Substring(separator + 1), password);
            }
            context = new PrincipalContext(ContextType.Domain);
            return context.ValidateCredentials(username, password);
        }
        catch (PrincipalServerDownException)
        {
            // Only a down server maps to false; other exceptions reach the caller, and the context
            // is still disposed in finally.
            return false;
        }
        finally
        {
            if (context != null)
            {
                context.Dispose();
            }
        }
    }

    internal static void WriteIntLittleEndian(int value, ref byte[] output)
    {
        // Arrays shorter than four bytes are replaced; on longer arrays only the first four bytes
        // are overwritten.
        if (output.Length < 4)
        {
            output = new byte[4];
        }
        // Low byte first: 0x01020304 is written as 04 03 02 01.
        for (int index = 0; index < 4; index++)
        {
            output[index] = (byte)value;
            value = value >> 8;
        }
    }

    internal static void WriteKeyFile(string username, string exp, string mod, int itotpSteps, int ihotpSteps)
    {
        // The Keys folder under Program Files (C:\Program Files\... on Windows); Mono on Linux has no
        // Program Files folder, so there it is relative to the working directory.
        string keysDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "GalteMex", "GalteMex Desktop Login", "Keys");
        if (!Directory.Exists(keysDir))
        {
            Directory.CreateDirectory(keysDir);
        }
        // The trailing separator stops a sibling folder such as "Keys2" from passing the prefix
        // test, and a name like "..\x" resolves outside the folder and is rejected.
        string keyFolder = Path.GetFullPath(keysDir) + Path.DirectorySeparatorChar;
        string keyPath = Path.GetFullPath(Path.Combine(keysDir, string.Format("{0}.key", username)));
        if (!keyPath.StartsWith(keyFolder, StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException("User name does not form a key file name.", "username");
        }
        byte[] exponent;
        byte[] modulus;
        try
        {
            // Base64url is turned into standard base64 and padded to a multiple of four; "AQA"
            // becomes "AQA=". Any decoding failure returns without writing anything.
            exp = exp.Replace('-', '+').Replace('_', '/');
            while (exp.Length % 4 != 0)
            {
                exp = exp + "=";
            }
            mod = mod.Replace('-', '+').Replace('_', '/');
            while (mod.Length % 4 != 0)
            {
                mod = mod + "=";
            }
            exponent = Convert.FromBase64String(exp);
            modulus = Convert.FromBase64String(mod);
        }
        catch (Exception)
        {
            return;
        }
        // FileMode.Create truncates any existing key file, so it is opened only once both
        // values have decoded; a bad exponent or modulus leaves the old key file as it was.
        FileStream file = new FileStream(keyPath, FileMode.Create);
        try
        {
            // Six little-endian ints are written in this order: a fixed header value, 2,
            // itotpSteps, ihotpSteps, then the exponent length before its bytes and the modulus
            // length before its bytes.
            byte[] buffer = new byte[4];
            WriteIntLittleEndian(1129534541, ref buffer);
            file.Write(buffer, 0, 4);
            WriteIntLittleEndian(2, ref buffer);
            file.Write(buffer, 0, 4);
            WriteIntLittleEndian(itotpSteps, ref buffer);
            file.Write(buffer, 0, 4);
            WriteIntLittleEndian(ihotpSteps, ref buffer);
            file.Write(buffer, 0, 4);
            WriteIntLittleEndian(exponent.Length, ref buffer);
            file.Write(buffer, 0, 4);
            file.Write(exponent, 0, exponent.Length);
            WriteIntLittleEndian(modulus.Length, ref buffer);
            file.Write(buffer, 0, 4);
            file.Write(modulus, 0, modulus.Length);
        }
        catch (Exception)
        {
            // A failed write closes and deletes the partial file before rethrowing, so no
            // truncated key file is left behind.
            file.Close();
            File.Delete(keyPath);
            throw;
        }
        file.Close();
    }

    /// <summary>
    /// Does nothing; its (object, bool) signature matches WaitOrTimerCallback.
    /// </summary>
    internal static void HandleTimerTimeout(object state, bool timedOut)
    {
    }
}
