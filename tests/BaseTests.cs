/*
 * Tests pin down how ServerQuery reads a '#'-separated query into fields and writes it back, how
 * IndexerFields packs four values into one field, and how BelmetraParams picks two options from a
 * command line. Each test builds its object from a literal, so no test shares state with another.
 */
using Belmetra;
using belmetra_base;
using Xunit;

namespace Belmetra.Tests
{
    public class ServerQueryTests
    {
        [Fact]
        public void PlainTextIsTheWholeSearchWithDefaults()
        {
            var q = new ServerQuery("invoice march");
            Assert.Equal("invoice march", q._searchtext);
            Assert.Equal(1000, q._maxResults);
            Assert.Equal("pfpmlf", q._sourceRestriction);
            Assert.True(q._clientLowerThan10);
            Assert.False(q._usesMultiView);
        }

        [Fact]
        public void ShortFormSetsLimitAndText()
        {
            // Two parts set only the limit and the search text, and multi view stays off.
            var q = new ServerQuery("#50#invoice");
            Assert.Equal(50, q._maxResults);
            Assert.Equal("invoice", q._searchtext);
            Assert.Equal("pfpmlf", q._sourceRestriction);
            Assert.False(q._usesMultiView);
        }

        [Fact]
        public void FullFormSetsEveryField()
        {
            // Seven parts are read in order as limit, sources, offset, sort field, ascending, view
            // size and text. An empty sort field becomes "dateLong" and a view size of 0 becomes
            // 1000.
            var q = new ServerQuery("#50#pm#10##false#0#invoice");
            Assert.True(q._usesMultiView);
            Assert.Equal(50, q._maxResults);
            Assert.Equal("pm", q._sourceRestriction);
            Assert.Equal(10, q._viewOffset);
            Assert.Equal("dateLong", q._sortField);
            Assert.False(q._ascSort);
            Assert.Equal(1000, q._Viewsize);
            Assert.Equal("invoice", q._searchtext);
        }

        [Fact]
        public void TextThatIsNoNumberKeepsEarlierFields()
        {
            // A limit that is not a number stops the parse there. The limit keeps 1000, while
            // sources and text stay empty.
            var q = new ServerQuery("#many#invoice");
            Assert.Equal(1000, q._maxResults);
            Assert.Equal("", q._sourceRestriction);
            Assert.Equal("", q._searchtext);
        }

        [Fact]
        public void MyToStringIsReadBackToTheSameFields()
        {
            var q = new ServerQuery("#20#PFS#5#size#true#300#report");
            string s = q.MyToString();
            // "PFS" is written back as "plf", and parsing that string again writes it unchanged.
            Assert.Equal("#20#plf#5#size#true#300#report", s);
            var back = new ServerQuery(s);
            Assert.Equal(s, back.MyToString());
            Assert.Equal("report", back._searchtext);
            Assert.Equal(300, back._Viewsize);
            // A '#' inside the search text must not split off further fields on the way back.
            var hash = new ServerQuery { _searchtext = "C# #2" };
            var hashBack = new ServerQuery(hash.MyToString());
            Assert.Equal("C# #2", hashBack._searchtext);
        }
    }

    public class IndexerFieldsTests
    {
        [Fact]
        public void CombinedFieldKeepsSemicolonsInValues()
        {
            string packed = IndexerFields.CreateCombinedField("a;b", "", "x.doc", "Hi");
            // Semicolons inside a value become "###" because ';' ends each field. The empty bcc
            // shows as ";;".
            Assert.Equal("a###b;;x.doc;Hi;", packed);
            IndexerFields.CreateCombinedField(packed, out string cc, out string bcc, out string files, out string subject);
            Assert.Equal(("a;b", "", "x.doc", "Hi"), (cc, bcc, files, subject));
        }

        [Fact]
        public void DateFieldsSortAsNumbersAndOthersAsText()
        {
            // Received and Subject map to different sort codes.
            Assert.Equal(6, IndexerFields.GetLuceneSortField(IndexerFields.Received));
            Assert.Equal(3, IndexerFields.GetLuceneSortField(IndexerFields.Subject));
        }
    }

    public class BelmetraParamsTests
    {
        [Fact]
        public void ReadsCommandAndSearchAndIgnoresOtherArguments()
        {
            // The program path and --minimize are ignored. Command is null when no --command= is
            // given.
            var p = new BelmetraParams(new[] { "Belmetra.Client.exe", "--minimize", "--command=settings", "--search=invoice march" });
            Assert.Equal("settings", p.Command);
            Assert.Equal("invoice march", p.SearchText);
            Assert.Equal("command=settings search=invoice march", p.ToString());
            Assert.Null(new BelmetraParams(new[] { "--debug" }).Command);
        }
    }
}
