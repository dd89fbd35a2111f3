/*
 * Mirrors a Stripe element change event: the element type, whether it is empty or complete, the
 * card brand and an optional error made of code, message and type strings.
 */
namespace Soltelin.Common.Models.Stripe
{
    public class StripeElementEventErrorModel
    {
        public string Code { get; set; }
        public string Message { get; set; }
        public string Type { get; set; }
    }

    public class StripeElementEventModel
    {
        public string ElementType { get; set; }
        public bool Empty { get; set; }
        public bool Complete { get; set; }
        public string Brand { get; set; }
        public StripeElementEventErrorModel Error { get; set; }
    }
}
