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
    internal static unsafe std.NodePointerJv* ReturnJvPointer(std.NodePointerJv* _Arg)
    {
        return _Arg;
    }

    internal static unsafe std.NodePointerLa* ReturnLaPointer(std.NodePointerLa* _Arg)
    {
        return _Arg;
    }

    internal static unsafe std.NodePointerKn* ReturnKnPointer(std.NodePointerKn* _Arg)
    {
        return _Arg;
    }

    /// <summary>
    /// Runs hqs on the node, then frees its memory only when bit 0 of flags is set, so the same
    /// routine serves in-place destruction and delete.
    /// </summary>
    internal static unsafe void* DestroyNodeIfFlagged(std.NodeHandle* node, uint flags)
    {
        hqs(node);
        if ((flags & 1u) != 0u)
        {
            delete((void*)node);
        }
        return (void*)node;
    }

    internal static unsafe std._Nonscalar_ptr_iterator_tag CreateNonscalarIteratorTag(std.IteratorHandle* iterator, uint** value)
    {
        return default(std._Nonscalar_ptr_iterator_tag);
    }

    /// <summary>
    /// Builds a node in place with ihb when the destination is not null; if ihb throws, the
    /// destination memory is released so no half-built node stays allocated.
    /// </summary>
    internal static unsafe void ConstructNodeOrDelete(std.AllocatorHandle* _Alval, std.NodeHandle* _Pdest, std.NodeHandle* _Src)
    {
        std.NodeHandle* target = _Pdest;
        bool constructed = false;
        try
        {
            if (_Pdest != null)
            {
                ihb(_Pdest, _Src);
            }
            constructed = true;
        }
        finally
        {
            if (!constructed)
            {
                delete((void*)target, (void*)_Pdest);
            }
        }
    }

    internal static unsafe std.NodePointerJy* ReturnJyPointer(std.NodePointerJy* _Arg)
    {
        return _Arg;
    }

    internal static unsafe MinimalToken* ReturnNullMinimalToken(MinimalToken* token)
    {
        return null;
    }

    internal static unsafe std.NodePointerJz* ReturnJzPointer(std.NodePointerJz* _Arg)
    {
        return _Arg;
    }

    internal static unsafe MinimalToken* ReturnMinimalToken(MinimalToken* _Arg)
    {
        return _Arg;
    }

    internal static unsafe std.NodePointerLa* ReturnLaPointerCopy(std.NodePointerLa* _Arg)
    {
        return _Arg;
    }

    internal static unsafe std.NodePointerKn* ReturnKnPointerCopy(std.NodePointerKn* _Arg)
    {
        return _Arg;
    }

    internal static unsafe void ConstructNodeOrDeleteAlt(std.AllocatorHandle* allocator, std.NodeHandle* _Ptr, std.NodeHandle* _Val)
    {
        std.NodeHandle* target = _Ptr;
        bool constructed = false;
        try
        {
            if (_Ptr != null)
            {
                ihb(_Ptr, _Val);
            }
            constructed = true;
        }
        finally
        {
            if (!constructed)
            {
                delete((void*)target, (void*)_Ptr);
            }
        }
    }

    /// <summary>
    /// Copies one 32-bit value into the destination, skipping a null destination; the cleanup in
    /// finally runs only when the copy throws.
    /// </summary>
    internal static unsafe void AssignIntOrRelease(std.IntStorageHandle* _Alval, uint* _Pdest, uint* _Src)
    {
        bool assigned = false;
        try
        {
            if (_Pdest != null)
            {
                *(int*)_Pdest = *(int*)_Src;
            }
            assigned = true;
        }
        finally
        {
            if (!assigned)
            {
                delete((void*)_Pdest, (void*)_Pdest);
            }
        }
    }

    internal static unsafe void EmptyDeallocateStub(std.IntStorageHandle* _Alval, uint* _Pdest)
    {
    }

    internal static unsafe void AssignIntWithCleanup(std.IntStorageHandle* storage, uint* _Ptr, uint* _Val)
    {
        bool assigned = false;
        try
        {
            if (_Ptr != null)
            {
                *(int*)_Ptr = *(int*)_Val;
            }
            assigned = true;
        }
        finally
        {
            if (!assigned)
            {
                delete((void*)_Ptr, (void*)_Ptr);
            }
        }
    }

    internal static unsafe void EmptyReleaseStub(std.IntStorageHandle* storage, uint* _Ptr)
    {
    }

    internal static unsafe uint* ReturnUintPointer(uint* _Arg)
    {
        return _Arg;
    }

    internal static unsafe std.KeyHandle* ReturnCpPointer(std.KeyHandle* _Arg)
    {
        return _Arg;
    }

    internal static unsafe Request* ReturnRequestPointer(Request* _Arg)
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

    internal static unsafe void AssignIntValue(uint* _Ptr, uint* _Val)
    {
        bool assigned = false;
        try
        {
            if (_Ptr != null)
            {
                *(int*)_Ptr = *(int*)_Val;
            }
            assigned = true;
        }
        finally
        {
            if (!assigned)
            {
                delete((void*)_Ptr, (void*)_Ptr);
            }
        }
    }

    internal static unsafe void EmptyUintStub(uint* _Ptr)
    {
    }

    internal static unsafe uint* ReturnUintPointerD(uint* _Arg)
    {
        return _Arg;
    }

    internal static unsafe std.KeyHandle* ReturnCpPointerCopy(std.KeyHandle* _Arg)
    {
        return _Arg;
    }

    internal static unsafe uint* ReturnUintPointerE(uint* _Arg)
    {
        return _Arg;
    }

    internal static unsafe void CopyContainerLink(std._Iterator_base12* iterator, std._Container_base12* _Parent)
    {
        if (_Parent != null)
        {
            *(long*)iterator = *(long*)_Parent;
        }
    }

    internal static unsafe void EmptyIteratorStub(std._Iterator_base12* iterator)
    {
    }

    internal static unsafe long GetTime64(long* _Time)
    {
        return _time64(_Time);
    }

    internal static unsafe std.KeyHandle* CastToCpPointer(CDirectoryPath* path)
    {
        return (std.KeyHandle*)path;
    }

    internal static unsafe bool ReturnFalseTokenFlag(TOTPSoftToken* token)
    {
        return false;
    }

    internal static int GetConstantTwelve()
    {
        return 12;
    }

    internal static unsafe UserSID* ClearUserSid(UserSID* sid)
    {
        *(void**)sid = null;
        return sid;
    }

    /// <summary>
    /// Clears the held pointer first, then copies from other unless both are the same object, so
    /// self-assignment leaves it empty.
    /// </summary>
    internal static unsafe UserSID* CopyAssignUserSid(UserSID* sid, UserSID* other)
    {
        *(void**)sid = null;
        if (other != sid)
        {
            ijr(sid, *(void**)other);
        }
        return sid;
    }

    internal static unsafe void SetUserSidFromPointer(UserSID* sid, void* pSID)
    {
        ijr(sid, pSID);
    }

    /// <summary>
    /// Unlike CopyAssignUserSid, the held pointer is not cleared, so self-assignment keeps the
    /// current value.
    /// </summary>
    internal static unsafe UserSID* CopyUserSid(UserSID* sid, UserSID* other)
    {
        if (other != sid)
        {
            ijr(sid, *(void**)other);
        }
        return sid;
    }

    internal static unsafe bool IsUserSidEmpty(UserSID* sid)
    {
        return *(void**)sid == null;
    }

    /// <summary>
    /// Frees the held SID memory when present and always leaves the pointer null, so a second call
    /// does nothing.
    /// </summary>
    internal static unsafe void FreeUserSid(UserSID* sid)
    {
        void* data = *(void**)sid;
        if (data != null)
        {
            free(data);
        }
        *(void**)sid = null;
    }

    internal static unsafe void* GetUserSidPointer(UserSID* sid)
    {
        return *(void**)sid;
    }

    internal static unsafe void ReleaseTr1RcNode(std.tr1.Tr1NodeRc* node)
    {
        iun((std.TreeHandle*)node);
    }

    internal static unsafe bool IsDomainInfoCached(CachedDomainControllerInfo* info)
    {
        return *(byte*)info != 0;
    }

    internal static unsafe void ReleaseRdNode(std.NodeRd* node)
    {
        ive((std.NodeRx*)node);
    }

    internal static unsafe void ReleaseReNode(std.NodeRe* node)
    {
        itm((std.NodeRu*)node);
    }

    internal static unsafe void ReleaseRgNode(std.NodeRg* node)
    {
        ilg((std.NodeRi*)node);
    }

    internal static unsafe std.tr1.Tr1NodeRl* AssignTr1RlNode(std.tr1.Tr1NodeRl* node, std.tr1.Tr1NodeRl* other)
    {
        return node;
    }

    internal static unsafe std.tr1._Ignore* ReturnIgnorePointer(std.tr1._Ignore* ignore)
    {
        return ignore;
    }

    /// <summary>
    /// Registers the event source for this process, closing any handle held before. Returns 0 on
    /// success, or the Win32 error code when registration fails, leaving dfe null.
    /// </summary>
    internal static unsafe uint RegisterEventSourceName(char* sourceName)
    {
        if (dfe != null)
        {
            DeregisterEventSource(dfe);
            dfe = null;
        }
        dfe = RegisterEventSourceW(null, sourceName);
        if (dfe == null)
        {
            return GetLastError();
        }
        return 0u;
    }

    internal static unsafe void DeregisterEventSourceName()
    {
        DeregisterEventSource(dfe);
        dfe = null;
    }

    internal static bool IsLessThan(IComparable _Left, IComparable _Right)
    {
        return _Left.CompareTo(_Right) < 0;
    }

    /// <summary>
    /// Returns the UTF-16 length needed for _count bytes, plus one for the terminator. Code page 3
    /// is the thread's ANSI code page.
    /// </summary>
    internal static unsafe ulong GetWideCharLengthFromMultiByte(sbyte* _str, ulong _count)
    {
        // MultiByteToWideChar takes an int count, so longer inputs are rejected rather than
        // truncated.
        if (_count > int.MaxValue)
        {
            throw new ArgumentOutOfRangeException("Size of string exceeds INT_MAX.");
        }
        ulong length = (ulong)MultiByteToWideChar(3u, 0u, _str, (int)_count, null, 0);
        // A zero result for non-empty input means conversion failed; an empty input legitimately
        // yields 0, so the method returns 1.
        if (length == 0ul && _count != 0ul)
        {
            throw new ArgumentException("Conversion from MultiByte to WideChar failed.  Please check the content of the string and/or locale settings.");
        }
        return length + 1ul;
    }

    /// <summary>
    /// The int limit matches the string constructor's count parameter.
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
    /// A null native pointer maps to a null string instead of throwing.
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

    /// <summary>
    /// A pair counts as verified when its Result differs from the enum's default value; predicate
    /// is not used.
    /// </summary>
    internal static unsafe bool IsVerificationSuccessful(AuthenticationLoggerForAPI.IsNotSuccessful* predicate, Microsoft.VisualC.StlClr.GenericPair<Guid, GalteMex.API.Authentication.VerifyResultForToken> pair)
    {
        return pair.second.Result != default(GalteMex.API.Authentication.TokenVerificationResult);
    }

    /// <summary>
    /// Copies the native error text into a managed string, null staying null, and hands it to iqo.
    /// </summary>
    internal static unsafe void LogErrorText(AuthenticationLoggerForAPI* logger, char* errorText)
    {
        msclr.interop.marshal_context context = new msclr.interop.marshal_context();
        bool completed = false;
        try
        {
            string text;
            if (errorText == null)
            {
                text = null;
            }
            else
            {
                text = new string(errorText);
            }
            iqo(logger, text);
            completed = true;
        }
        finally
        {
            // The marshal context is disposed only when logging throws; on the normal path it is
            // left to the garbage collector.
            if (!completed)
            {
                ((IDisposable)context).Dispose();
            }
        }
    }

    internal static unsafe GalteMex.m.ChallengeHandleQh* SetChallengePointer(GalteMex.m.ChallengeHandleQh* holder, std.ChallengeCw* _Challenge)
    {
        *(std.ChallengeCw**)holder = _Challenge;
        return holder;
    }

    /// <summary>
    /// Same pattern as DestroyNodeIfFlagged: ikw always runs, and bit 0 of flags decides whether
    /// the memory is freed.
    /// </summary>
    internal static unsafe void* DestroyDomainAccess(DomainAccess* access, uint flags)
    {
        ikw(access);
        if ((flags & 1u) != 0u)
        {
            delete((void*)access);
        }
        return (void*)access;
    }

    /// <summary>
    /// Builds a plain-text reply and sets the status code and description on the current WCF
    /// outgoing response, so it must run inside a web operation.
    /// </summary>
    internal static Stream WriteWebResponseText(string sContent, HttpStatusCode status)
    {
        OutgoingWebResponseContext response = WebOperationContext.Current.OutgoingResponse;
        response.StatusCode = status;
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
        // Every single quote becomes a double quote before encoding, so callers can write
        // JSON-like text with single quotes and the client still receives double-quoted text.
        sContent = sContent.Replace("'", "\"");
        MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(sContent));
        // The stream is rewound so WCF reads the body from the first byte; without this the reply
        // would be empty.
        stream.Position = 0L;
        return stream;
    }

    /// <summary>
    /// Builds the SOAP GetOTP reply. On success strDetail is the one-time password and goes in the
    /// OTP element; on failure it becomes the message text and no OTP element is written.
    /// </summary>
    internal static Stream BuildSoapOtpResponse(string strDetail, bool bOutcome)
    {
        string content = null;
        OutgoingWebResponseContext response = WebOperationContext.Current.OutgoingResponse;
        // The HTTP status is always 200, even on failure; the outcome travels in resCode and in
        // the status description.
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
            // strDetail is inserted unescaped, so a value holding markup characters makes the
            // parse below throw, and the reply falls back to the plain-text form in the catch
            // block.
            envelope.Append(string.Format("<msgText>{0}</msgText>", bOutcome ? "OTP Generated Successfully" : strDetail));
            if (bOutcome)
            {
                envelope.Append(string.Format("<OTP>{0}</OTP>", strDetail));
            }
            envelope.Append("</tfa:GetOTPResponse>");
            envelope.Append("</soapenv:Body>");
            envelope.Append("</soapenv:Envelope>");
            // The envelope is parsed and saved again to indent it and drop the XML declaration;
            // the parse also checks that the assembled text is well-formed XML.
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
            // If the envelope cannot be built, the reply switches to text/plain and carries the
            // exception type, message and stack trace, still with status 200.
            response.ContentType = "text/plain";
            content = string.Format("Exception {0}: {1}{2}{3}", ex.GetType().ToString(), ex.Message, Environment.NewLine, ex.StackTrace);
        }
        MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(content));
        stream.Position = 0L;
        return stream;
    }

    /// <summary>
    /// Reads the APILogging switch from the registry once per process. The first caller flips ded
    /// from 0 to 1 and does the read; later callers get the cached dec at once.
    /// </summary>
    internal static bool IsApiLoggingEnabled()
    {
        // Callers that arrive while the first read is still running see ded already set and return
        // dec before it has been read, which defaults to false.
        if (Interlocked.CompareExchange(ref ded, 1, 0) == 0)
        {
            RegistryKey key = Registry.LocalMachine.OpenSubKey("Software\\GalteMex\\API Service", false);
            if (key != null)
            {
                // Only the first byte of the value is tested, so the value must be stored as
                // binary; any other registry type fails the byte[] cast. A missing key or value
                // leaves logging off.
                if (key.GetValue("APILogging") != null)
                {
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
        // A null username throws here, before the try, so the exception reaches the caller.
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

    /// <summary>
    /// Writes the low 4 bytes of value least-significant first. For example 2 gives 02 00 00 00. A
    /// buffer shorter than 4 bytes is replaced; a longer one keeps its bytes past index 3.
    /// </summary>
    internal static void WriteIntLittleEndian(int value, ref byte[] output)
    {
        if (output.Length < 4)
        {
            output = new byte[4];
        }
        for (int index = 0; index < 4; index++)
        {
            output[index] = (byte)value;
            value = value >> 8;
        }
    }

    /// <summary>
    /// Writes a user's public key file: a magic number, format 2, the TOTP and HOTP step counts,
    /// then the exponent and modulus, each preceded by its length, all as 4-byte little-endian
    /// fields.
    /// </summary>
    internal static void WriteKeyFile(string username, string exp, string mod, int itotpSteps, int ihotpSteps)
    {
        if (!Directory.Exists("C:\\Program Files\\GalteMex\\GalteMex Desktop Login\\Keys"))
        {
            Directory.CreateDirectory("C:\\Program Files\\GalteMex\\GalteMex Desktop Login\\Keys");
        }
        // The trailing separator makes the prefix test below reject sibling folders whose names
        // only start with "Keys".
        string keyFolder = Path.GetFullPath("C:\\Program Files\\GalteMex\\GalteMex Desktop Login\\Keys") + Path.DirectorySeparatorChar;
        string keyPath = Path.GetFullPath(string.Format("C:\\Program Files\\GalteMex\\GalteMex Desktop Login\\Keys\\{0}.key", username));
        // The full path is resolved first, so a username holding ".." or a rooted path cannot
        // write outside the key folder.
        if (!keyPath.StartsWith(keyFolder, StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException("User name does not form a key file name.", "username");
        }
        // FileMode.Create truncates any existing key file before the new content is written.
        FileStream file = new FileStream(keyPath, FileMode.Create);
        try
        {
            // Turns base64url into standard base64 and pads to a multiple of 4. For example a
            // 6-character value gets "==" to make 8.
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
            byte[] exponent = Convert.FromBase64String(exp);
            byte[] modulus = Convert.FromBase64String(mod);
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
        }
        file.Close();
    }

    internal static unsafe void ReleaseVerificationStage(VerificationStageVerifyOTP* stage)
    {
        imk((VerificationStage*)stage);
    }

    internal static void HandleTimerTimeout(object state, bool timedOut)
    {
    }

    internal static unsafe std.PointerHolder* AssignLayoutPointer(std.PointerHolder* holder, log4cplus.Layout* _Ptr)
    {
        *(log4cplus.Layout**)holder = _Ptr;
        return holder;
    }

    /// <summary>
    /// Moves the layout pointer: the source is emptied before the target takes it, so only one
    /// holder owns the layout.
    /// </summary>
    internal static unsafe std.PointerHolder* MoveAssignLayout(std.PointerHolder* holder, std.PointerHolder* _Right)
    {
        log4cplus.Layout* layout = *(log4cplus.Layout**)_Right;
        *(log4cplus.Layout**)_Right = null;
        *(log4cplus.Layout**)holder = layout;
        return holder;
    }

    internal static unsafe ATL.AtlHandleCt* ClearAtlCt(ATL.AtlHandleCt* handle)
    {
        *(void**)handle = null;
        return handle;
    }

    internal static unsafe IDirectorySearch** GetDirectorySearchPointer(ATL.DirectorySearchHandle* handle)
    {
        return (IDirectorySearch**)handle;
    }

    internal static unsafe ATL.AtlDirectoryInfo* GetAtlDiFromDh(ATL.DirectorySearchHandle* handle)
    {
        return *(ATL.AtlDirectoryInfo**)handle;
    }

    internal static unsafe ATL.AtlHandleCu* ClearAtlCu(ATL.AtlHandleCu* handle)
    {
        *(void**)handle = null;
        return handle;
    }

    internal static unsafe IADsContainer* GetContainerPointer(ATL.ContainerHandle* handle)
    {
        return *(IADsContainer**)handle;
    }

    internal static unsafe IADsContainer** GetContainerPointerRef(ATL.ContainerHandle* handle)
    {
        return (IADsContainer**)handle;
    }

    internal static unsafe ATL.AtlDirectoryKey* GetDkFromDj(ATL.ContainerHandle* handle)
    {
        return *(ATL.AtlDirectoryKey**)handle;
    }

    internal static unsafe ATL.AtlHandleCv* ClearAtlCv(ATL.AtlHandleCv* handle)
    {
        *(void**)handle = null;
        return handle;
    }

    internal static unsafe IEnumVARIANT** GetEnumVariantRef(ATL.EnumVariantHandle* handle)
    {
        return (IEnumVARIANT**)handle;
    }

    internal static unsafe ATL.AtlEnumMember* GetDmFromDl(ATL.EnumVariantHandle* handle)
    {
        return *(ATL.AtlEnumMember**)handle;
    }

    internal static unsafe void DestroyRaNode(std.NodeRa* node)
    {
        jap(node);
    }

    internal static unsafe std.NodeRv* CopyRaToRv(std.NodeRa* source, std.NodeRv* target)
    {
        *(long*)target = *(long*)source;
        return target;
    }

    internal static unsafe std.IteratorQs* CopyRaToQs(std.NodeRa* source, std.IteratorQs* target)
    {
        *(long*)target = *(long*)source;
        return target;
    }

    internal static unsafe std.KeyIterator* InsertKeyValue(std.TreeHandle* tree, std.KeyIterator* result, std.KeyHandle* _Keyval)
    {
        jaw(tree, result, _Keyval);
        return result;
    }

    internal static unsafe bool IsSameQx(std.KeyIterator* left, std.KeyIterator* _Right)
    {
        return *(long*)left == *(long*)_Right;
    }

    internal static unsafe bool IsNotSameQx(std.KeyIterator* left, std.KeyIterator* _Right)
    {
        return *(long*)left != *(long*)_Right;
    }

    internal static unsafe void DestroyTr1Rb(std.tr1.LogRecord* record)
    {
        jbe((std.tr1.Tr1BlockUb*)record);
    }

    internal static unsafe TokenBase* GetTokenBase(std.tr1.LogRecord* record)
    {
        return *(TokenBase**)record;
    }

    internal static unsafe TokenBase* GetTokenBaseAlt(std.tr1.LogRecord* record)
    {
        return *(TokenBase**)record;
    }

    internal static unsafe TokenBase* GetTokenBaseThird(std.tr1.LogRecord* record)
    {
        return *(TokenBase**)record;
    }

    internal static unsafe void DestroyTr1Ro(std.tr1.Tr1LoggerRo* logger)
    {
        jbi((std.tr1.Tr1BlockUc*)logger);
    }

    internal static unsafe AuthenticationLoggerForTokensBase* GetAuthLoggerForTokens(std.tr1.Tr1LoggerRo* logger)
    {
        return *(AuthenticationLoggerForTokensBase**)logger;
    }

    internal static unsafe bool IsSameQu(std.NodeQu* left, std.NodeQu* _Right)
    {
        return *(long*)left == *(long*)_Right;
    }

    internal static unsafe bool IsNotSameQu(std.NodeQu* left, std.NodeQu* _Right)
    {
        return *(long*)left != *(long*)_Right;
    }

    /// <summary>
    /// The result points 24 bytes into the node that the first field points at, not into the holder
    /// itself.
    /// </summary>
    internal static unsafe std.NodeRy* GetRyAfterOffset(std.NodeQt* node)
    {
        return (std.NodeRy*)(*(byte**)node + 24);
    }

    internal static unsafe std.NodeRz* GetRzAfterOffset(std.NodeQq* node)
    {
        return (std.NodeRz*)(*(byte**)node + 24);
    }

    internal static unsafe std.NodeSb* CopySaToSb(std.NodeSa* source, std.NodeSb* target)
    {
        *(long*)target = *(long*)source;
        return target;
    }

    internal static unsafe std.KeyHandle* GetCpFromSb(std.NodeSb* node)
    {
        return *(std.KeyHandle**)node;
    }

    internal static unsafe bool IsNotSameSc(std.NodeSc* left, std.NodeSc* _Right)
    {
        return *(long*)left != *(long*)_Right;
    }

    internal static unsafe void DestroySd(std.NodeSd* node)
    {
        jcj(node);
    }

    internal static unsafe std.NodeSe* CopySdToSe(std.NodeSd* source, std.NodeSe* target)
    {
        *(long*)target = *(long*)source;
        return target;
    }

    internal static unsafe std.tr1.LogRecord* GetTr1RbFromQs(std.IteratorQs* iterator)
    {
        return *(std.tr1.LogRecord**)iterator;
    }

    internal static unsafe bool IsNotSameQs(std.IteratorQs* left, std.IteratorQs* _Right)
    {
        return *(long*)left != *(long*)_Right;
    }

    internal static unsafe std.tr1.LogRecord* GetTr1RbFromRv(std.NodeRv* node)
    {
        return *(std.tr1.LogRecord**)node;
    }

    internal static unsafe std.tr1.LogRecord* GetTr1RbFromRvAlt(std.NodeRv* node)
    {
        return *(std.tr1.LogRecord**)node;
    }

    /// <summary>
    /// Decreases the 64-bit count by one without any interlocking, so callers must not share the
    /// counter across threads.
    /// </summary>
    internal static unsafe std.RefCountQb* DecrementQb(std.RefCountQb* counter)
    {
        *(long*)counter = *(long*)counter - 1L;
        return counter;
    }

    internal static unsafe void DestroySh(std.NodeSh* node)
    {
        jcx(node);
    }

    /// <summary>
    /// Allocates room for _size UTF-16 chars (2 bytes each). A size too big to double asks for
    /// ulong.MaxValue bytes so the allocation fails rather than wrapping to a small number.
    /// </summary>
    internal static unsafe msclr.interop.details.CharBufferSk* AllocateSkBuffer(msclr.interop.details.CharBufferSk* buffer, ulong _size)
    {
        ulong byteCount;
        if (_size <= long.MaxValue)
        {
            byteCount = _size * 2ul;
        }
        else
        {
            byteCount = ulong.MaxValue;
        }
        *(void**)buffer = lbl(byteCount);
        return buffer;
    }

    internal static unsafe void FreeSkBuffer(msclr.interop.details.CharBufferSk* buffer)
    {
        lal(*(void**)buffer);
    }

    internal static unsafe char* GetSkChars(msclr.interop.details.CharBufferSk* buffer)
    {
        return *(char**)buffer;
    }

    internal static unsafe msclr.interop.details.ByteBufferSl* AllocateSlBuffer(msclr.interop.details.ByteBufferSl* buffer, ulong _size)
    {
        *(void**)buffer = lbl(_size);
        return buffer;
    }

    internal static unsafe void FreeSlBuffer(msclr.interop.details.ByteBufferSl* buffer)
    {
        lal(*(void**)buffer);
    }

    internal static unsafe sbyte* GetSlBytes(msclr.interop.details.ByteBufferSl* buffer)
    {
        return *(sbyte**)buffer;
    }

    /// <summary>
    /// Hands the buffer to the caller and clears the holder, so FreeSlBuffer afterwards does not
    /// free it.
    /// </summary>
    internal static unsafe sbyte* ReleaseSlBytes(msclr.interop.details.ByteBufferSl* buffer)
    {
        sbyte* bytes = *(sbyte**)buffer;
        *(sbyte**)buffer = null;
        return bytes;
    }

    /// <summary>
    /// Allocates an empty normal GC handle and stores it as a raw pointer; it must be freed with
    /// FreeGcHandle or the handle leaks.
    /// </summary>
    [SecuritySafeCritical]
    [DebuggerStepThrough]
    internal static unsafe GcHandleSm* AllocGcHandle(GcHandleSm* holder)
    {
        IntPtr handle = GCHandle.ToIntPtr(GCHandle.Alloc(null));
        *(void**)holder = handle.ToPointer();
        return holder;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal static unsafe void FreeGcHandle(GcHandleSm* holder)
    {
        // Freeing also nulls the holder; calling this again on the same holder would pass a zero
        // handle to FromIntPtr, which throws.
        GCHandle handle = GCHandle.FromIntPtr(new IntPtr(*(void**)holder));
        handle.Free();
        *(void**)holder = null;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal static unsafe GcHandleSm* SetGcHandleTraceSource(GcHandleSm* holder, TraceSource source)
    {
        GCHandle handle = GCHandle.FromIntPtr(new IntPtr(*(void**)holder));
        handle.Target = source;
        return holder;
    }

    internal static unsafe GcHandleSn* AllocGcHandleForObject(GcHandleSn* holder, cliext.ManagedObjectNz value)
    {
        IntPtr handle = GCHandle.ToIntPtr(GCHandle.Alloc(value));
        *(void**)holder = handle.ToPointer();
        return holder;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static unsafe void FreeGcHandleForObject(GcHandleSn* holder)
    {
        GCHandle handle = GCHandle.FromIntPtr(new IntPtr(*(void**)holder));
        handle.Free();
        *(void**)holder = null;
    }

    [SecuritySafeCritical]
    internal static unsafe cliext.ManagedObjectNz GetObjectFromGcHandle(GcHandleSn* holder)
    {
        GCHandle handle = GCHandle.FromIntPtr(new IntPtr(*(void**)holder));
        return (cliext.ManagedObjectNz)handle.Target;
    }

    [SecuritySafeCritical]
    internal static unsafe cliext.ManagedObjectNz GetObjectFromGcHandleAlt(GcHandleSn* holder)
    {
        GCHandle handle = GCHandle.FromIntPtr(new IntPtr(*(void**)holder));
        return (cliext.ManagedObjectNz)handle.Target;
    }

    [SecuritySafeCritical]
    [DebuggerStepThrough]
    internal static unsafe GcHandleSo* AllocGcHandleNull(GcHandleSo* holder)
    {
        IntPtr handle = GCHandle.ToIntPtr(GCHandle.Alloc(null));
        *(void**)holder = handle.ToPointer();
        return holder;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal static unsafe void FreeGcHandleVerify(GcHandleSo* holder)
    {
        GCHandle handle = GCHandle.FromIntPtr(new IntPtr(*(void**)holder));
        handle.Free();
        *(void**)holder = null;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static unsafe GcHandleSo* SetVerifyResultHandle(GcHandleSo* holder, GalteMex.API.Authentication.VerifyResult result)
    {
        GCHandle handle = GCHandle.FromIntPtr(new IntPtr(*(void**)holder));
        handle.Target = result;
        return holder;
    }

    [SecuritySafeCritical]
    internal static unsafe GalteMex.API.Authentication.VerifyResult GetVerifyResultFromHandle(GcHandleSo* holder)
    {
        GCHandle handle = GCHandle.FromIntPtr(new IntPtr(*(void**)holder));
        return (GalteMex.API.Authentication.VerifyResult)handle.Target;
    }

    [SecuritySafeCritical]
    internal static unsafe GalteMex.API.Authentication.VerifyResult GetVerifyResultFromHandleAlt(GcHandleSo* holder)
    {
        GCHandle handle = GCHandle.FromIntPtr(new IntPtr(*(void**)holder));
        return (GalteMex.API.Authentication.VerifyResult)handle.Target;
    }

    internal static unsafe std.NodeIx* CopyJdToIx(std.NodeJd* source, std.NodeIx* target)
    {
        *(long*)target = *(long*)source;
        return target;
    }

    [SecuritySafeCritical]
    [DebuggerStepThrough]
    internal static unsafe GcHandleIt* AllocGcHandleIt(GcHandleIt* holder)
    {
        IntPtr handle = GCHandle.ToIntPtr(GCHandle.Alloc(null));
        *(void**)holder = handle.ToPointer();
        return holder;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal static unsafe GcHandleIt* SetGcHandleTarget(GcHandleIt* holder, object value)
    {
        GCHandle handle = GCHandle.FromIntPtr(new IntPtr(*(void**)holder));
        handle.Target = value;
        return holder;
    }

    internal static unsafe std.NodeJp* CopyJeToJp(std.ContainerJe* source, std.NodeJp* target)
    {
        *(long*)target = *(long*)source;
        return target;
    }

    internal static unsafe std.NodeJb* GetJbAfterOffset(std.NodeIx* node)
    {
        return (std.NodeJb*)(*(byte**)node + 16);
    }

    internal static unsafe bool IsNotSameIu(std.NodeIu* left, std.NodeIu* _Right)
    {
        return *(long*)left != *(long*)_Right;
    }

    internal static unsafe std.NodeRq* GetRqAfterOffset(std.NodeQm* node)
    {
        return (std.NodeRq*)(*(byte**)node + 24);
    }

    internal static unsafe bool IsNotSameQm(std.NodeQm* left, std.NodeQm* _Right)
    {
        return *(long*)left != *(long*)_Right;
    }

    internal static unsafe std.NodeRq* GetRqFromSq(std.NodeSq* node)
    {
        return (std.NodeRq*)(*(byte**)node + 24);
    }

    internal static unsafe std.ChallengeCw* GetCwAfterOffset(std.NodeJp* node)
    {
        return (std.ChallengeCw*)(*(byte**)node + 16);
    }

    internal static unsafe bool IsNotSameJa(std.NodeJa* left, std.NodeJa* _Right)
    {
        return *(long*)left != *(long*)_Right;
    }

    internal static unsafe std.NodeRj* GetRjFromSe(std.NodeSe* node)
    {
        return *(std.NodeRj**)node;
    }

    internal static unsafe bool IsNotSameQv(std.NodeQv* left, std.NodeQv* _Right)
    {
        return *(long*)left != *(long*)_Right;
    }

    internal static unsafe std.NodeSs* CopySrToSs(std.NodeSr* source, std.NodeSs* target)
    {
        *(long*)target = *(long*)source;
        return target;
    }

    internal static unsafe std.NodeSu* CopyStToSu(std.NodeSt* source, std.NodeSu* target)
    {
        *(long*)target = *(long*)source;
        return target;
    }

    internal static unsafe TOTPToken** GetTokenPointerPointer(std.NodeSu* node)
    {
        return *(TOTPToken***)node;
    }
}
