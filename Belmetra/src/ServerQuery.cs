/*
 * Parses a search request string into public fields and writes them back in the same '#'-separated
 * form. Plain text without a leading '#' is only search text; "#max#text" adds a result limit; the
 * eight-token form "#max#sources#offset#sort#asc#viewsize#text" sets every field and marks the
 * query as multi-view. FillFromQuery may run again on an existing instance, and MyToString
 * rewrites _sourceRestriction before serializing.
 */
namespace Belmetra
{
    using System;
    using System.Reflection;
    
    
    [Obfuscation(Exclude=true, StripAfterObfuscation=false)]
    public class ServerQuery
    {
        public int _maxResults = 0;
        public string _sourceRestriction = "";
        public int _viewOffset = 0;
        public string _sortField = "";
        /// <summary>
        /// Page size for the view; a parsed value of 0 falls back to this same 1000.
        /// </summary>
        public int _Viewsize = 1000;
        public bool _ascSort = true;
        public string _inputtext = "";
        public string _searchtext = "";
        public bool _usesMultiView = false;
        public bool _clientLowerThan10 = false;
        
        public ServerQuery()
        {
        }
        
        public ServerQuery(string query)
        {
            this.FillFromQuery(query);
        }
        
        public void FillFromQuery(string query)
        {
            this._inputtext = query;
            // Reset on each parse, so a plain query gets a limit of 1000 whatever the instance
            // held before.
            this._maxResults = 1000;
            this._sourceRestriction = "";
            try
            {
                // Example: "invoice" becomes the search text, with source restriction "pfpmlf" and
                // a limit of 1000.
                if ((this._inputtext.StartsWith("#") == false))
                {
                    this._searchtext = this._inputtext;
                    if ((this._sourceRestriction == ""))
                    {
                        this._sourceRestriction = "pfpmlf";
                    }
                    this._clientLowerThan10 = true;
                    return;
                }
                // Splitting on '#' makes tokens[0] the empty string before the leading '#'. At most
                // eight tokens are made, so a '#' inside the full form's search text stays in it.
                string[] tokens = this._inputtext.Split('#', 8);
                if ((tokens.Length == 0))
                {
                    this._searchtext = this._inputtext;
                    if ((this._sourceRestriction == ""))
                    {
                        this._sourceRestriction = "pfpmlf";
                    }
                    this._clientLowerThan10 = true;
                    return;
                }
                // Example: "#50#invoice" splits into "", "50" and "invoice", giving a limit of 50
                // and search text "invoice".
                if ((tokens.Length == 3))
                {
                    // Convert.ToInt32 throws for text that is no number, so the remaining fields keep
                    // what was already set.
                    this._maxResults = System.Convert.ToInt32(tokens[1]);
                    this._searchtext = tokens[2];
                    if ((this._sourceRestriction == ""))
                    {
                        this._sourceRestriction = "pfpmlf";
                    }
                    this._clientLowerThan10 = true;
                    return;
                }
                // Set before any token is read, so it stays true even if a later conversion
                // throws. With fewer than eight tokens, indexing the first missing token throws
                // and the catch keeps the fields set so far.
                this._usesMultiView = true;
                this._maxResults = System.Convert.ToInt32(tokens[1]);
                this._sourceRestriction = tokens[2];
                if ((this._sourceRestriction == ""))
                {
                    this._sourceRestriction = "pfpmlf";
                }
                this._viewOffset = System.Convert.ToInt32(tokens[3]);
                this._sortField = tokens[4];
                if ((this._sortField == ""))
                {
                    this._sortField = "dateLong";
                }
                // Any value other than exactly "false" leaves _ascSort as it was.
                if ((tokens[5] == "false"))
                {
                    this._ascSort = false;
                }
                this._Viewsize = System.Convert.ToInt32(tokens[6]);
                if ((this._Viewsize == 0))
                {
                    this._Viewsize = 1000;
                }
                this._searchtext = tokens[7];
            }
            catch (System.Exception)
            {
            }
        }
        
        public string MyToString()
        {
            // Mutates the instance: after this call the field itself holds the lowercased,
            // rewritten value.
            this._sourceRestriction = this._sourceRestriction.ToLower().Replace("fs", "lf");
            // Writes the eight-token form that FillFromQuery reads back, a '#' in the search text
            // included.
            return (("#" + this._maxResults + "#" + this._sourceRestriction + "#" + this._viewOffset + "#" + this._sortField + "#" + this._ascSort.ToString().ToLower() + "#" + this._Viewsize + "#" + this._searchtext));
        }
        
        public static void TEST()
        {
        }
    }
}
