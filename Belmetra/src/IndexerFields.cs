namespace Belmetra
{
    using System;
    using System.Reflection;
    
    
    [Serializable()]
    [Obfuscation(Exclude=true, StripAfterObfuscation=false)]
    public class IndexerFields
    {
        
        public const string AllowedInFreeVersion = "free";
        public const string ccDisplay = "cc";
        public const string bccDisplay = "bcc";
        public const string Debug = "debug";
        public const string ItemKind = "kind";
        public const string Subject = "subject";
        public const string DateLong = "dateLong";
        public const string DateShortForIntervals = "date";
        
        /// <summary>
        /// Id of the item. For emails, the SMTPAddress
        /// </summary>
        public const string From = "from";
        
        public const string FromDisplay = "fromDisplay";
        
        /// <summary>
        /// Concatenation of all attachment filenames including file endings
        /// </summary>
        public const string AttachmentsString = "atts";
        
        public const string ToDisplay = "toDisplay";
        
        public const string To = "to";
        
        /// <summary>
        /// last path fragment of the item
        /// </summary>
        public const string Filename = "fn";
        
        /// <summary>
        /// the store name
        /// </summary>
        public const string StoreNameDisplay = "storeU";
        
        /// <summary>
        /// the store name
        /// </summary>
        public const string StoreNameSearchable = "store";
        /// <summary>
        /// Tokenised for searching, whereas PathFileUNTOKENED keeps the whole path as one term.
        /// </summary>
        public const string PathFileSEARCHABLE = "path";
        public const string PathFileUNTOKENED = "pathU";
        public const string FolderID = "FolderID";
        
        /// <summary>
        /// Folder of the item in a studio-compatible way. Not unique.
        /// </summary>
        public const string FolderName = "folder";
        
        /// <summary>
        /// type of item as determined by indexer.
        /// </summary>
        public const string ItemType = "type";
        
        public const string Sensitivity = "sty";
        
        /// <summary>
        /// Size of the item in bytes
        /// </summary>
        public const string Size = "size";
        
        // For contact items
        public const string Company = "company";
        public const string StartTime = "start";
        public const string Birthday = "birthday";
        public const string Name = "name";
        public const string DueDate = "due";
        
        
        /// <summary>
        /// EntryID of the item. For emails, can be converted with OutlookInterface2.GetItemViaEntryID()
        /// </summary>
        public const string EntryID = "EntryID";
        
        /// <summary>
        /// For emails, the conversationId field of the email
        /// </summary>
        public const string ConversationIndex = "ci";
        
        /// <summary>
        /// date received
        /// </summary>
        public const string Received = "received";
        public const string Sent = "sent";
        
        /// <summary>
        /// Date the item was created
        /// </summary>
        public const string CreationDate = "cd";
        
        /// <summary>
        /// date modified
        /// </summary>
        public const string ModificationDate = "md";
        
        /// <summary>
        /// date indexed
        /// </summary>
        public const string IndexDate = "idat";
        
        /// <summary>
        /// Used internally to assosiate items (which have different entry ids) between different stores
        /// </summary>
        public const string LID = "lid";
        
        /// <summary>
        /// A string Collection of categories
        /// </summary>
        public const string Categories = "cat";
        
        /// <summary>
        /// Complete path of the PST file of the item
        /// </summary>
        public const string PSTPath = "pstpath";
        
        /// <summary>
        /// UNC Path of the PST file of the item
        /// </summary>
        public const string PSTPathUNC = "pstunc";
        
        public const string FirstName = "fname";
        
        public const string Phone = "phone";
        
        public const string Location = "location";
        
        /// <summary>
        /// Used exclusively by the StatsForm
        /// </summary>
        public const string ServerSource = "ses";
        
        /// <summary>
        /// Only used internally by the server - for temporary Lucene documents, internal use only
        /// </summary>
        public const string BelmetraFileID = "LFID";
        
        /// <summary>
        /// used for attachment items only. Index as "int"
        /// </summary>
        public const string AttachmentIndex = "ai";
        
        /// <summary>
        /// For attachmnet items only
        /// </summary>
        public const string AttachmentBaseSubject = "abs";
        
        /// <summary>
        /// Body of contact, email, note item
        /// </summary>
        public const string Body = "body";
        
        /// <summary>
        /// FOR ESENT-based indexing only: contains a string describing the attachment files of an item
        /// </summary>
        public const string Attachment = "att";
        
        /// <summary>
        /// Index only: certain contact fields, the subject and attachment contents. Not stored, not used for display or sorting
        /// </summary>
        public const string Text = "text";
        
        /// <summary>
        /// Date the file was last accessed (besides index)
        /// </summary>
        public const string LastAccessDate = "la";
        
        /// <summary>
        /// Outlook entryID of parent store
        /// </summary>
        public const string StoreEntryID = "StoreEntryID";
        public const string ItemFileExtension = "ext";
        public const string ItemHasAttachments = "hAT";
        public const string ArchiveID = "ArchiveID";
        public const string ElementType = "et";
        
        /// <summary>
        /// Subject with added underscore behind punctiation mark before display
        /// </summary>
        public const string DisplaySubjectEnc = "dsubject";
        public const string DisplayBodyEnc = "dbody";
        public const string LIDX = "LIDX";
        
        /// <summary>
        /// Same field name as PathFileUNTOKENED and PathDisplayUNTOKENED_UNC, so all three refer to
        /// one index field.
        /// </summary>
        public const string INTERNALThisFileOnly = "pathU";
        
        public const string INTERNALAllFilesRecursive = "prr";
        
        /// <summary>
        /// For searching (qp); non-recursive
        /// </summary>
        public const string INTERNALThisDirectoryOnly = "prrd";
        /// <summary>
        /// Same field name as StoreNameSearchable. PathSearchable below likewise matches
        /// PathFileSEARCHABLE.
        /// </summary>
        public const string StoreName = "store";
        public const string PathSearchable = "path";
        public const string PathDisplayUNTOKENED_UNC = "pathU";
        /// <summary>
        /// Holds the output of CreateCombinedField.
        /// </summary>
        public const string _CombinedField = "cmb";
        public static string ADUsers = "adusr";
        public static string _functionItemDesc = "_f1";
        public static string ConnectorId = "ConnectorId";
        public static string UniqueESItemID = "uides";
        public static string UniqueESFolderID = "ufides";
        public static string _functionPathDisplayUNTOKENED_UNC_toLocal = "_f2";
        
        /// <summary>
        /// Packs four values into one string, each followed by ';'. Any ';' inside a value is
        /// replaced by "###" first so it cannot be read back as a separator. Example: cc "a;b", bcc
        /// "", filenames "x.doc", baseSubject "Hi" gives "a###b;;x.doc;Hi;". All four arguments
        /// must be non-null.
        /// </summary>
        public static string CreateCombinedField(string cc, string bcc, string filenames, string baseSubject)
        {
            string input = "";
            input = (input + cc.Replace(";", "###") + ";");
            input = (input + bcc.Replace(";", "###") + ";");
            input = (input + filenames.Replace(";", "###") + ";");
            input = (input + baseSubject.Replace(";", "###") + ";");
            return input;
        }
        
        /// <summary>
        /// Reverses the packing above. The input must hold at least four ';'-separated parts,
        /// otherwise indexing the split result throws. A value that itself contained "###" comes
        /// back with ';' in its place, because the two cannot be told apart.
        /// </summary>
        public static void CreateCombinedField(string input, out string cc, out string bcc, out string filenames, out string baseSubject)
        {
            cc = "";
            bcc = "";
            filenames = "";
            baseSubject = "";
            // The trailing ';' yields a fifth, empty element, which is ignored.
            string[] parts = input.Split(';');
            cc = parts[0].Replace("###", ";");
            bcc = parts[1].Replace("###", ";");
            filenames = parts[2].Replace("###", ";");
            baseSubject = parts[3].Replace("###", ";");
        }
        
        /// <summary>
        /// Returns the lucene sort field that corresponds to the item type, or if not provided: relevance
        /// </summary>
        /// <returns>int</returns>
        internal static int GetLuceneSortField(string indexerField)
        {
            // Date and size fields get sort type 6 and every other field gets 3. Callers rely on
            // these two values, so a new date or numeric field must be added here to sort the same
            // way.
            if ((IndexerFields.DateLong == indexerField))
            {
                return 6;
            }
            if ((IndexerFields.DateShortForIntervals == indexerField))
            {
                return 6;
            }
            if ((IndexerFields.Size == indexerField))
            {
                return 6;
            }
            if ((IndexerFields.StartTime == indexerField))
            {
                return 6;
            }
            if ((IndexerFields.Birthday == indexerField))
            {
                return 6;
            }
            if ((IndexerFields.DueDate == indexerField))
            {
                return 6;
            }
            if ((IndexerFields.Received == indexerField))
            {
                return 6;
            }
            if ((IndexerFields.Sent == indexerField))
            {
                return 6;
            }
            if ((IndexerFields.CreationDate == indexerField))
            {
                return 6;
            }
            return 3;
        }
    }
}
