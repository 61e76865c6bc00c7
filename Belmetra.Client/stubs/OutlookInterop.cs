// Plain stand-in for the Outlook interop assembly (Microsoft.Office.Interop.Outlook PIA).
// Outlook is a host program that can't run here, so this file holds only the types and
// members the client uses (OutlookClient*.cs, OutlookFolderCache.cs). On Windows the real
// Office interop assembly takes its place. Members that the PIA types as object are
// declared dynamic, as the compiler sees them with embedded interop types.
using System;
using System.Collections;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Outlook
{
    /// <summary>
    /// Only the members the client calls are declared. Interfaces take the place of COM classes, so
    /// Application and NameSpace merely extend their underscore-named base.
    /// </summary>
    public interface _Application
    {
        Inspectors Inspectors { get; }
        /// <summary>
        /// The result is dynamic, so member access on it binds at run time. A misspelled member
        /// compiles and fails only when reached.
        /// </summary>
        dynamic CreateItem(OlItemType ItemType);
        Inspector ActiveInspector();
        NameSpace GetNamespace(string Type);
    }

    public interface Application : _Application { }

    public interface _NameSpace
    {
        NameSpace Session { get; }
        Recipient CurrentUser { get; }
        Accounts Accounts { get; }
        Stores Stores { get; }
        /// <summary>
        /// With [Optional], C# callers may leave any of these arguments out.
        /// </summary>
        void Logon([Optional] object Profile, [Optional] object Password, [Optional] object ShowDialog, [Optional] object NewSession);
        Recipient CreateRecipient(string RecipientName);
        MAPIFolder GetDefaultFolder(OlDefaultFolders FolderType);
        MAPIFolder GetSharedDefaultFolder(Recipient Recipient, OlDefaultFolders FolderType);
        MAPIFolder GetFolderFromID(string EntryIDFolder, [Optional] object EntryIDStore);
        dynamic GetItemFromID(string EntryIDItem, [Optional] object EntryIDStore);
        MAPIFolder PickFolder();
    }

    public interface NameSpace : _NameSpace { }

    /// <summary>
    /// The collections here are non-generic IEnumerable, so foreach yields object and each element
    /// needs a cast or binds dynamically.
    /// </summary>
    public interface Accounts : IEnumerable { }

    public interface Account
    {
        OlAccountType AccountType { get; }
        string SmtpAddress { get; }
        string ExchangeMailboxServerName { get; }
    }

    public interface Stores : IEnumerable { }

    public interface Store
    {
        string DisplayName { get; }
        string StoreID { get; }
        string FilePath { get; }
        bool IsDataFileStore { get; }
        OlExchangeStoreType ExchangeStoreType { get; }
        PropertyAccessor PropertyAccessor { get; }
        MAPIFolder GetRootFolder();
    }

    public interface PropertyAccessor
    {
        /// <summary>
        /// The result is dynamic because the value's type depends on the schema name asked for.
        /// </summary>
        dynamic GetProperty(string SchemaName);
    }

    public interface MAPIFolder
    {
        string Name { get; }
        string EntryID { get; }
        string StoreID { get; }
        string FolderPath { get; }
        OlItemType DefaultItemType { get; }
        string DefaultMessageClass { get; }
        Folders Folders { get; }
        Items Items { get; }
        Store Store { get; }
        PropertyAccessor PropertyAccessor { get; }
    }

    /// <summary>
    /// Folder adds no members. A Folder can be used wherever a MAPIFolder is expected, but not the
    /// reverse.
    /// </summary>
    public interface Folder : MAPIFolder { }

    public interface Folders : IEnumerable
    {
        int Count { get; }
    }

    public interface Items : IEnumerable
    {
        dynamic GetFirst();
    }

    public interface Recipient
    {
        AddressEntry AddressEntry { get; }
        bool Resolve();
    }

    public interface AddressEntry
    {
        string Address { get; }
        OlAddressEntryUserType AddressEntryUserType { get; }
        ExchangeUser GetExchangeUser();
    }

    public interface ExchangeUser
    {
        string PrimarySmtpAddress { get; }
    }

    public interface Inspectors { }

    public interface Inspector
    {
        dynamic CurrentItem { get; }
        OlWindowState WindowState { get; set; }
        void Activate();
        void Display([Optional] object Modal);
    }

    public interface _MailItem
    {
        string Subject { get; set; }
        string To { get; set; }
        string CC { get; set; }
        string Body { get; set; }
        string HTMLBody { get; set; }
        string SentOnBehalfOfName { get; set; }
        OlBodyFormat BodyFormat { get; }
        string EntryID { get; }
        string MessageClass { get; }
        bool Sent { get; }
        DateTime ReceivedTime { get; }
        DateTime SentOn { get; }
        DateTime CreationTime { get; }
        Attachments Attachments { get; }
        /// <summary>
        /// GetInspector is a property, not a method, so it is read without parentheses.
        /// </summary>
        Inspector GetInspector { get; }
        void Display([Optional] object Modal);
        void Close(OlInspectorClose SaveMode);
        void Delete();
        MailItem Reply();
        MailItem ReplyAll();
        MailItem Forward();
    }

    public interface MailItem : _MailItem { }

    public interface ContactItem
    {
        string FullName { get; }
    }

    public interface Attachments
    {
        Attachment Add(object Source, [Optional] object Type, [Optional] object Position, [Optional] object DisplayName);
    }

    public interface Attachment { }

    /// <summary>
    /// Enum values are explicit, so casts to and from int keep these exact numbers. Only the
    /// members the client uses are listed.
    /// </summary>
    public enum OlItemType { olMailItem = 0 }

    public enum OlDefaultFolders
    {
        olFolderInbox = 6,
        olFolderCalendar = 9,
        olFolderContacts = 10,
        olPublicFoldersAllPublicFolders = 18
    }

    public enum OlWindowState { olNormalWindow = 2 }

    public enum OlInspectorClose { olDiscard = 1 }

    public enum OlBodyFormat { olFormatHTML = 2 }

    public enum OlAttachmentType { olByValue = 1 }

    public enum OlAccountType { olExchange = 0 }

    public enum OlExchangeStoreType
    {
        olPrimaryExchangeMailbox = 0,
        olExchangeMailbox = 1,
        olExchangePublicFolder = 2,
        olNotExchange = 3,
        olAdditionalExchangeMailbox = 4
    }

    public enum OlAddressEntryUserType
    {
        olExchangeUserAddressEntry = 0,
        olExchangeRemoteUserAddressEntry = 5
    }
}
