/*
 * A name and email address pair for one party of a message. The empty constructor leaves both null
 * for setters to fill.
 */
namespace Soltelin.Common.Models.EmailNotification
{
    public class EmailEnvelope
    {
        public EmailEnvelope() { }

        public EmailEnvelope(string name, string address)
        {
            Name = name;
            Address = address;
        }

        public string Name { get; set; }
        public string Address { get; set; }
    }
}
