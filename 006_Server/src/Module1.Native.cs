// NOT COMPILED: this file is excluded from GalteMex.ActiveDirectory.WCF.Server.csproj.
// The decompiled native glue of the former mixed-mode (C++/CLI) assembly, moved here verbatim from
// Module1.cs and GalteMexAuthenticationServiceImpl.cs. Every function below needs native C++ types
// (std, std::tr1, ATL, msclr, gcroot, log4cplus, COM interfaces, the product's native structs) or
// native functions (delete, free, _time64, MultiByteToWideChar, RegisterEventSourceW, ...) that no
// managed build has. Their only callers were the lost native half of the server; the managed code in
// GalteMexAuthenticationServiceImpl.Handlers.cs and OtpVerifier.cs now does that work.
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
    /// Returns the same node pointer it receives without dereferencing it, so a null argument comes
    /// back as null.
    /// </summary>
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
    /// Runs hqs on the node, then frees the node's memory only when bit 0 of flags is set. The
    /// pointer is returned either way. With flags 1 the node is torn down and deleted; with flags 0
    /// only hqs runs and the storage stays with the caller.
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

    /// <summary>
    /// Ignores both arguments and returns the default tag value, which carries no data.
    /// </summary>
    internal static unsafe std._Nonscalar_ptr_iterator_tag CreateNonscalarIteratorTag(std.IteratorHandle* iterator, uint** value)
    {
        return default(std._Nonscalar_ptr_iterator_tag);
    }

    /// <summary>
    /// Constructs *_Pdest from _Src through ihb and deletes the target storage if that throws.
    /// constructed turns true only after ihb returns, so the finally block deletes only on an
    /// exception. A null _Pdest skips construction and counts as done, so nothing is deleted.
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

    /// <summary>
    /// Returns null whatever token is passed, unlike ReturnMinimalToken, which hands back its
    /// argument.
    /// </summary>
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

    /// <summary>
    /// Same construct-or-delete pattern as ConstructNodeOrDelete, with _Ptr as the target and _Val
    /// as the source.
    /// </summary>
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
    /// Copies the 32-bit value at _Src into _Pdest, read and written as int so the bits move
    /// unchanged (0xFFFFFFFF stays 0xFFFFFFFF). A null _Pdest skips the copy, and the delete in
    /// finally runs only if the copy throws.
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

    /// <summary>
    /// Does nothing and leaves both pointers as they are.
    /// </summary>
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

    internal static unsafe std.KeyHandle* ReturnCpPointer(std.KeyHandle* _Arg)
    {
        return _Arg;
    }

    internal static unsafe Request* ReturnRequestPointer(Request* _Arg)
    {
        return _Arg;
    }

    /// <summary>
    /// Same guarded 32-bit copy as AssignIntOrRelease, without the storage argument.
    /// </summary>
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

    internal static unsafe std.KeyHandle* ReturnCpPointerCopy(std.KeyHandle* _Arg)
    {
        return _Arg;
    }

    /// <summary>
    /// Copies the first 8 bytes of _Parent into the start of iterator. A null _Parent leaves the
    /// iterator untouched rather than clearing it.
    /// </summary>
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

    /// <summary>
    /// Forwards to the CRT _time64, which returns seconds since 1970-01-01 UTC and also writes them
    /// to *_Time when _Time is not null.
    /// </summary>
    internal static unsafe long GetTime64(long* _Time)
    {
        return _time64(_Time);
    }

    /// <summary>
    /// Reinterprets the path pointer as a key handle, with no conversion or check.
    /// </summary>
    internal static unsafe std.KeyHandle* CastToCpPointer(CDirectoryPath* path)
    {
        return (std.KeyHandle*)path;
    }

    /// <summary>
    /// Returns false for every token; the argument is not read.
    /// </summary>
    internal static unsafe bool ReturnFalseTokenFlag(TOTPSoftToken* token)
    {
        return false;
    }

    /// <summary>
    /// Empties the SID slot by nulling its first pointer-sized field without freeing what it held.
    /// FreeUserSid is the one that calls free.
    /// </summary>
    internal static unsafe UserSID* ClearUserSid(UserSID* sid)
    {
        *(void**)sid = null;
        return sid;
    }

    /// <summary>
    /// Nulls the slot first, then lets ijr copy from the pointer stored in other. The ijr call is
    /// skipped when both arguments are the same object.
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
    /// Unlike CopyAssignUserSid, this does not null the slot before calling ijr, so ijr receives
    /// sid with whatever it already held.
    /// </summary>
    internal static unsafe UserSID* CopyUserSid(UserSID* sid, UserSID* other)
    {
        if (other != sid)
        {
            ijr(sid, *(void**)other);
        }
        return sid;
    }

    /// <summary>
    /// Empty means the first pointer-sized field is null, which is the state ClearUserSid and
    /// FreeUserSid leave behind.
    /// </summary>
    internal static unsafe bool IsUserSidEmpty(UserSID* sid)
    {
        return *(void**)sid == null;
    }

    /// <summary>
    /// Frees the stored SID buffer only when one is set, then nulls the slot, so a second call
    /// finds null and frees nothing.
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

    /// <summary>
    /// Reads only the first byte of the struct; any nonzero value counts as cached.
    /// </summary>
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

    /// <summary>
    /// Returns node unchanged; other is not read.
    /// </summary>
    internal static unsafe std.tr1.Tr1NodeRl* AssignTr1RlNode(std.tr1.Tr1NodeRl* node, std.tr1.Tr1NodeRl* other)
    {
        return node;
    }

    internal static unsafe std.tr1._Ignore* ReturnIgnorePointer(std.tr1._Ignore* ignore)
    {
        return ignore;
    }

    /// <summary>
    /// dfe holds the one event-source handle shared by all callers. An existing handle is
    /// deregistered before a new one is registered on the local machine (null server name), so
    /// repeated calls do not accumulate handles. Returns 0 on success, or the Win32 error code from
    /// GetLastError when registration fails, leaving dfe null.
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

    /// <summary>
    /// Deregisters whatever dfe holds and clears it. RegisterEventSourceName must have run first
    /// for dfe to hold a handle.
    /// </summary>
    internal static unsafe void DeregisterEventSourceName()
    {
        DeregisterEventSource(dfe);
        dfe = null;
    }

    /// <summary>
    /// Asks MultiByteToWideChar for the needed length only (null output buffer, size 0) and adds 1
    /// for the terminating wide character. For 5 input bytes that convert to 5 wide characters, the
    /// result is 6.
    /// </summary>
    internal static unsafe ulong GetWideCharLengthFromMultiByte(sbyte* _str, ulong _count)
    {
        // The API takes the byte count as int, so larger counts are refused before the cast could
        // wrap.
        if (_count > int.MaxValue)
        {
            throw new ArgumentOutOfRangeException("Size of string exceeds INT_MAX.");
        }
        ulong length = (ulong)MultiByteToWideChar(3u, 0u, _str, (int)_count, null, 0);
        // A zero length is an error only for non-empty input. An empty string passes and yields 1,
        // room for the terminator alone.
        if (length == 0ul && _count != 0ul)
        {
            throw new ArgumentException("Conversion from MultiByte to WideChar failed.  Please check the content of the string and/or locale settings.");
        }
        return length + 1ul;
    }

    /// <summary>
    /// True when the token's result differs from the default (zero) value of
    /// TokenVerificationResult; the predicate argument is not read.
    /// </summary>
    internal static unsafe bool IsVerificationSuccessful(AuthenticationLoggerForAPI.IsNotSuccessful* predicate, Microsoft.VisualC.StlClr.GenericPair<Guid, GalteMex.API.Authentication.VerifyResultForToken> pair)
    {
        return pair.second.Result != default(GalteMex.API.Authentication.TokenVerificationResult);
    }

    /// <summary>
    /// Turns the wide-character text into a managed string (null stays null) and passes it with the
    /// logger to iqo. The marshal_context is disposed in finally only when the conversion or iqo
    /// threw, since completed is set just after iqo returns.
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
            if (!completed)
            {
                ((IDisposable)context).Dispose();
            }
        }
    }

    /// <summary>
    /// Stores the challenge pointer in the holder's first field and returns the holder so calls can
    /// be chained.
    /// </summary>
    internal static unsafe GalteMex.m.ChallengeHandleQh* SetChallengePointer(GalteMex.m.ChallengeHandleQh* holder, std.ChallengeCw* _Challenge)
    {
        *(std.ChallengeCw**)holder = _Challenge;
        return holder;
    }

    /// <summary>
    /// Same flag rule as DestroyNodeIfFlagged: ikw always runs, and the memory is deleted only when
    /// bit 0 of flags is set.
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

    internal static unsafe void ReleaseVerificationStage(VerificationStageVerifyOTP* stage)
    {
        imk((VerificationStage*)stage);
    }

    internal static unsafe std.PointerHolder* AssignLayoutPointer(std.PointerHolder* holder, log4cplus.Layout* _Ptr)
    {
        *(log4cplus.Layout**)holder = _Ptr;
        return holder;
    }

    /// <summary>
    /// Moves the layout pointer: it is read from _Right, _Right is nulled, then holder receives it,
    /// so only holder refers to the layout afterwards. Reading before nulling keeps the pointer
    /// when holder and _Right are the same object.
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

    /// <summary>
    /// Returns the handle's own address as the interface slot, so a caller can write a new
    /// interface pointer into it. GetAtlDiFromDh reads the pointer stored there instead.
    /// </summary>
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

    /// <summary>
    /// Copies the 8-byte pointer at the start of source into target and returns target, so both
    /// refer to the same node.
    /// </summary>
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

    /// <summary>
    /// Passes tree, result and key to jaw, then returns the same result pointer it handed to jaw.
    /// </summary>
    internal static unsafe std.KeyIterator* InsertKeyValue(std.TreeHandle* tree, std.KeyIterator* result, std.KeyHandle* _Keyval)
    {
        jaw(tree, result, _Keyval);
        return result;
    }

    /// <summary>
    /// Two iterators compare equal when their first 8 bytes, the stored pointer, match.
    /// </summary>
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

    /// <summary>
    /// Reads the record's first pointer-sized field as a TokenBase pointer. GetTokenBaseAlt and
    /// GetTokenBaseThird read the same field.
    /// </summary>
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
    /// Follows the pointer stored in node and steps 24 bytes past it, so the result points into
    /// that target object, not into node.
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
    /// Lowers the 64-bit count in place with a plain, non-atomic read and write, e.g. 3 becomes 2.
    /// There is no check at zero, so 0 becomes -1.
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
    /// _size counts wide characters of two bytes each, so 10 characters request 20 bytes. Any size
    /// above long.MaxValue, whose doubling would overflow, requests ulong.MaxValue instead of a
    /// wrapped small number.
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

    /// <summary>
    /// Passes the stored pointer to lal. The slot is not nulled afterwards, so the buffer still
    /// holds the old address.
    /// </summary>
    internal static unsafe void FreeSkBuffer(msclr.interop.details.CharBufferSk* buffer)
    {
        lal(*(void**)buffer);
    }

    internal static unsafe char* GetSkChars(msclr.interop.details.CharBufferSk* buffer)
    {
        return *(char**)buffer;
    }

    /// <summary>
    /// Byte buffer: _size is passed to lbl unchanged, with no doubling.
    /// </summary>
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
    /// Hands the byte pointer to the caller and nulls the buffer's slot, so the buffer no longer
    /// refers to those bytes and the caller now holds them.
    /// </summary>
    internal static unsafe sbyte* ReleaseSlBytes(msclr.interop.details.ByteBufferSl* buffer)
    {
        sbyte* bytes = *(sbyte**)buffer;
        *(sbyte**)buffer = null;
        return bytes;
    }

    /// <summary>
    /// Allocates a GCHandle with no target and stores its raw value in the holder's first field,
    /// letting native memory carry a managed reference. SetGcHandleTraceSource fills the target and
    /// FreeGcHandle releases the handle.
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
        // Rebuilds the GCHandle from the stored pointer, frees it and nulls the slot. A second
        // call would find a null slot, which GCHandle.FromIntPtr rejects.
        GCHandle handle = GCHandle.FromIntPtr(new IntPtr(*(void**)holder));
        handle.Free();
        *(void**)holder = null;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal static unsafe GcHandleSm* SetGcHandleTraceSource(GcHandleSm* holder, TraceSource source)
    {
        // Replaces the object the handle keeps alive; the handle value stored in the holder stays
        // the same.
        GCHandle handle = GCHandle.FromIntPtr(new IntPtr(*(void**)holder));
        handle.Target = source;
        return holder;
    }

    /// <summary>
    /// Allocates a handle that already targets value, so no separate set step is needed, unlike
    /// AllocGcHandle.
    /// </summary>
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

    /// <summary>
    /// Reads the handle's target back and casts it. A handle that still has no target yields null.
    /// </summary>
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

    /// <summary>
    /// Same as AllocGcHandle for the holder type used with verification results; the handle starts
    /// without a target.
    /// </summary>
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

    /// <summary>
    /// Points the handle in a holder made by AllocGcHandleNull at the verification result, keeping
    /// that result alive while only native memory refers to it.
    /// </summary>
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

    /// <summary>
    /// Sets the target of a handle from AllocGcHandleIt to any managed object and returns the
    /// holder.
    /// </summary>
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

    /// <summary>
    /// Same pointer-plus-offset read as GetRyAfterOffset, at 16 bytes instead of 24.
    /// </summary>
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

    /// <summary>
    /// Reads the node's first pointer-sized field as a pointer to a TOTPToken pointer, with no
    /// dereference beyond that.
    /// </summary>
    internal static unsafe TOTPToken** GetTokenPointerPointer(std.NodeSu* node)
    {
        return *(TOTPToken***)node;
    }
}

namespace GalteMex.ActiveDirectory.WCF.Server
{
    public partial class GalteMexAuthenticationServiceImpl
    {
        /// <summary>
        /// One DomainAccess pointer shared by every service instance. Null means none is held, and
        /// ReleaseDomainAccess sets it back to null.
        /// </summary>
        private static unsafe DomainAccess *_domainAccess = (DomainAccess *)null;

        /// <summary>
        /// Tears down the shared DomainAccess through Module1.DestroyDomainAccess, deletes its
        /// memory, then nulls the field so that a later call finds nothing to release.
        /// </summary>
        private unsafe void ReleaseDomainAccess() {
            if (_domainAccess != null) {
                DomainAccess* ptr = _domainAccess;
                if (ptr != null) {
                    Module1.DestroyDomainAccess(ptr);
                    Module1.delete((void *)ptr);
                }
                _domainAccess = null;
            }
        }
    }
}
