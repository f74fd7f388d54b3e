/*
 * Checks the upload error page on the shared web host: the errorText query value comes back
 * HTML-encoded, and without it the page says unknown error.
 */
using Xunit;

[Collection("web")]
public class WebTests
{
    readonly WebHost web;
    public WebTests(WebHost web) { this.web = web; }

    [Fact]
    public void ErrorHandlerShowsTheEncodedTextOrUnknownError()
    {
        Assert.Contains("&lt;b&gt;bad&lt;/b&gt; file", web.Get("/_layouts/15/TermManager/UploadOntologyErrorHandler.aspx?errorText=%3Cb%3Ebad%3C%2Fb%3E%20file"));
        Assert.Contains("unknown error", web.Get("/_layouts/15/TermManager/UploadOntologyErrorHandler.aspx"));
    }
}
