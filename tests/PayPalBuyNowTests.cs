/*
 * Checks PayPalBuyNow against one fixed urlencoded Buy Now form: ToString must build it with the
 * buyer's values percent-encoded, and SendPayment must post it. SendPayment's request is read from
 * standard output, where InternetExplorerClass.Navigate2 prints it.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using PayPalHelper;
using Xunit;

public class PayPalBuyNowTests
{
    const string Form = "cmd=_s-xclick&hosted_button_id=HOSTED123&on0=Seed&os0=my-seed&on1=e-Mail&os1=buyer%40example.com";

    [Fact]
    public void ToStringBuildsTheBuyNowForm()
    {
        Assert.Equal(Form, new PayPalBuyNow("HOSTED123", "my-seed", "buyer@example.com").ToString());

        // '&', '=', '+' and '%' in a value stay inside its field.
        string[] fields = new PayPalBuyNow("HOSTED123", "50% off & more=+1", "buyer@example.com").ToString().Split('&');
        // cmd, hosted_button_id, on0, os0, on1 and os1 make six fields; an unencoded '&' in the
        // seed would split it into a seventh.
        Assert.Equal(6, fields.Length);
        Assert.Equal("50% off & more=+1", WebUtility.UrlDecode(fields.Single(field => field.StartsWith("os0=")).Substring(4)));
    }

    [Fact]
    public void SendPaymentPostsTheFormToCheckout()
    {
        StringWriter output = new StringWriter();
        TextWriter original = Console.Out;
        // Console.Out is swapped so the printed request can be read back, and the finally block
        // restores it even if SendPayment throws.
        Console.SetOut(output);
        try
        {
            new PayPalBuyNow("HOSTED123", "my-seed", "buyer@example.com").SendPayment();
        }
        finally
        {
            Console.SetOut(original);
        }
        string[] lines = output.ToString().Split(Environment.NewLine);
        Assert.Equal("POST https://www.paypal.com/us/cgi-bin/webscr", lines[0]);
        Assert.Equal("Content-Type: application/x-www-form-urlencoded", lines[1]);
        // Navigate2 prints the one header line, then a newline before the body, so lines[2] is
        // empty and the form is lines[3].
        Assert.Equal(Form, lines[3]);
    }
}
