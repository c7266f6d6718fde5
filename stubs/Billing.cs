// Stand-in for the billing service (not rebuilt): it only tells which store the app runs in.
// Nothing in it can make a purchase paid.
namespace M5C
{
    public class Billing
    {
        public static Billing instance = new Billing();

        public bool isAmazon = false;
    }
}
