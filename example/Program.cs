// Parses a query given on the command line with ServerQuery and shows the fields it reads,
// then packs and unpacks one combined index field.
using System;
using Belmetra;

string text = args.Length > 0 ? string.Join(" ", args) : "#50#pfpmlf#0#dateLong#false#200#invoice";
var query = new ServerQuery(text);
Console.WriteLine("input:        " + query._inputtext);
Console.WriteLine("search text:  " + query._searchtext);
Console.WriteLine("max results:  " + query._maxResults);
Console.WriteLine("sources:      " + query._sourceRestriction);
Console.WriteLine("view offset:  " + query._viewOffset);
Console.WriteLine("sort field:   " + query._sortField);
Console.WriteLine("ascending:    " + query._ascSort);
Console.WriteLine("view size:    " + query._Viewsize);
Console.WriteLine("multi view:   " + query._usesMultiView);
Console.WriteLine("as string:    " + query.MyToString());

string packed = IndexerFields.CreateCombinedField("a@example.com;b@example.com", "", "offer.pdf", query._searchtext);
IndexerFields.CreateCombinedField(packed, out string cc, out string bcc, out string filenames, out string baseSubject);
Console.WriteLine("combined:     " + packed);
Console.WriteLine("unpacked:     cc=" + cc + " bcc=" + bcc + " files=" + filenames + " subject=" + baseSubject);
