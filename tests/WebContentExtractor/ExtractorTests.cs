using System;
using ObvaTo.WebContentExtractor;
using Xunit;

namespace Brarodex.Tests.Extraction
{
	// Records as the program declares them: the source on the class, an XPath on each member.
	[SourceURL ("http://127.0.0.1:@@port@@/shelf/@@shelf@@?sort=@@sort@@")]
	[ArgumentDefault ("shelf", "main")]
	[ArgumentDefault ("sort", "name")]
	public class Shelf : Extractable
	{
		[XPath ("/shelf/@title")] public string title;
		[XPath ("/shelf/book")] public Book[] books;
		[XPath ("/shelf/owner")] public Owner owner;
		[XPath ("/shelf/box")] public Book[] boxes;
		[XPath ("/shelf/lender")] public Owner lender;
		[XPath ("/shelf/count/text()", 3)] public int count;
		[XPath ("/shelf/size/text()")] public int size = 9;
		[XPath ("/shelf/note/text()")] public string note = "unset";
	}

	public class Book
	{
		[XPath ("@id")] public int id;
		[XPath ("@price")] public double price;
		[XPath ("@isbn")] public string isbn = "unset";
		[XPath ("title/text()")] public string title;
		[XPath ("pages/text()", -1)] public int pages;
		[XPath ("author")] public Owner[] authors;
	}

	public class Owner
	{
		[XPath ("@id")] public string id;
		[XPath ("text()")] public string name;
	}

	[SourceURL ("http://127.0.0.1:@@port@@/links.html", SourceDocFormat.HTMLDocFormat)]
	public class LinkPage : Extractable
	{
		[XPath ("//ul[@id='links']/li/a")] public Link[] links;
		[XPath ("//div[@id='pager']/@count", 1)] public int page_count;
		[XPath ("//div[@id='absent']/@count", 1)] public int absent_count;
	}

	public class Link
	{
		[XPath ("@href")] public string href;
		[XPath ("@title")] public string tooltip = "unset";
	}

	public class ExtractorTests : IDisposable
	{
		const string ShelfXml =
			"<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n" +
			"<shelf title=\"Caf\u00e9 books\">\n" +
			" <owner id=\"o1\">Ana</owner>\n" +
			" <book id=\"1\" price=\"12.50\"><title>First</title><pages>100</pages>" +
			"<author id=\"a1\">Bea</author><author id=\"a2\">Carl</author></book>\n" +
			" <book id=\"2\" price=\"7.25\" isbn=\"978-0\"><title>Second</title></book>\n" +
			" <size>large</size>\n" +
			"</shelf>\n";

		const string LinksHtml =
			"<html><head><title>Links</title></head><body>\n" +
			"<ul id=\"links\">\n" +
			" <li><a href=\"/one\" title=\"First link\">One</a></li>\n" +
			" <li><a href=\"/two\">Two</a></li>\n" +
			"</ul>\n" +
			"<div id=\"pager\" count=\"4\"></div>\n" +
			"</body></html>\n";

		readonly LocalWebServer server;
		readonly string port;

		public ExtractorTests ()
		{
			server = new LocalWebServer ();
			server.Pages["/shelf/main?sort=name"] = ShelfXml;
			server.Pages["/shelf/attic?sort=date"] = ShelfXml;
			server.Pages["/links.html"] = LinksHtml;
			port = server.Port.ToString ();
		}

		public void Dispose ()
		{
			server.Dispose ();
		}

		[Fact]
		public void ArgumentDefaultsFillTheURLWhereTheCallerGivesNone ()
		{
			Shelf shelf = new Shelf ();
			shelf.Extract (shelf.Arg ("port", port));
			Assert.Equal ("/shelf/main?sort=name", server.LastRequest);

			Shelf attic = new Shelf ();
			StringDict args = new StringDict ();
			args["port"] = port;
			args["shelf"] = "attic";
			args["sort"] = "date";
			attic.Extract (args);
			Assert.Equal ("/shelf/attic?sort=date", server.LastRequest);
			Assert.Equal ("Caf\u00e9 books", attic.title);
		}

		[Fact]
		public void AnAttributeXPathReadsTheAttributeValue ()
		{
			Shelf shelf = new Shelf ();
			shelf.Extract (shelf.Arg ("port", port));

			Assert.Equal ("o1", shelf.owner.id);
			Assert.Equal (1, shelf.books[0].id);
			Assert.Equal (12.5, shelf.books[0].price);
			Assert.Equal (7.25, shelf.books[1].price);
			Assert.Equal ("978-0", shelf.books[1].isbn);

			LinkPage page = new LinkPage ();
			Assert.True (page.Extract (page.Arg ("port", port)));
			Assert.Equal (new[] { "/one", "/two" }, Array.ConvertAll (page.links, l => l.href));
			Assert.Equal ("First link", page.links[0].tooltip);
			Assert.Null (page.links[1].tooltip);
			Assert.Equal (4, page.page_count);
			Assert.Equal (1, page.absent_count);
		}

		[Fact]
		public void AnArrayOfRecordsGetsOneRecordPerNodeReadRelativeToIt ()
		{
			Shelf shelf = new Shelf ();
			shelf.Extract (shelf.Arg ("port", port));

			Assert.Equal (new[] { "First", "Second" }, Array.ConvertAll (shelf.books, b => b.title));
			Assert.Equal (new[] { "a1", "a2" }, Array.ConvertAll (shelf.books[0].authors, a => a.id));
			Assert.Equal (new[] { "Bea", "Carl" }, Array.ConvertAll (shelf.books[0].authors, a => a.name));
			Assert.Empty (shelf.books[1].authors);
		}

		[Fact]
		public void AMissingNodeGivesTheDefaultElseNullOrAnEmptyArray ()
		{
			Shelf shelf = new Shelf ();
			shelf.Extract (shelf.Arg ("port", port));

			Assert.Equal (3, shelf.count);
			Assert.Equal (100, shelf.books[0].pages);
			Assert.Equal (-1, shelf.books[1].pages);
			Assert.Null (shelf.note);
			Assert.Null (shelf.lender);
			Assert.Null (shelf.books[0].isbn);
			Assert.NotNull (shelf.boxes);
			Assert.Empty (shelf.boxes);
			Assert.Equal (9, shelf.size);
		}
	}
}
