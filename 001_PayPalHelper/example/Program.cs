// Usage: dotnet run --project 001_PayPalHelper/example -- <hosted button id> <seed> <e-mail>
using System;
using PayPalHelper;

PayPalBuyNow payment = new PayPalBuyNow(args[0], args[1], args[2]);
Console.WriteLine(payment.ToString());
payment.SendPayment();
