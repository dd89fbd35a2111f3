/*
 * Minimal models for businesses, practitioners and contacts, plus one list type per collection.
 * Each list type adds its items to ItemList's total and paging links.
 */
namespace RadZen.Common.ClinikoAPI.Models
{
    public class Business : ClinikoEntity
    {
        public string business_name { get; set; }
    }

    public class Practitioner : ClinikoEntity
    {
        /// <summary>
        /// Only the two name fields are modelled; other fields in a reply have no property to land
        /// in.
        /// </summary>
        public string first_name { get; set; }
        public string last_name { get; set; }
    }

    public class Contact : ClinikoEntity
    {
        public string first_name { get; set; }
        public string last_name { get; set; }
    }

    public class BusinessList : ItemList { public List<Business> businesses { get; set; } }
    public class PractitionerList : ItemList { public List<Practitioner> practitioners { get; set; } }
    /// <summary>
    /// From here on the lists hold plain ClinikoEntity items, so only each item's id is kept from
    /// the reply.
    /// </summary>
    public class PractitionerReferenceNumberList : ItemList { public List<ClinikoEntity> practitioner_reference_numbers { get; set; } }
    public class MedicalAlertList : ItemList { public List<ClinikoEntity> medical_alerts { get; set; } }
    public class ContactList : ItemList { public List<Contact> contacts { get; set; } }
    public class InvoiceList : ItemList { public List<ClinikoEntity> invoices { get; set; } }
    public class InvoiceItemList : ItemList { public List<ClinikoEntity> invoice_items { get; set; } }
    public class BillableItemList : ItemList { public List<ClinikoEntity> billable_items { get; set; } }
    public class TaxList : ItemList { public List<ClinikoEntity> taxes { get; set; } }
    public class ProductList : ItemList { public List<ClinikoEntity> products { get; set; } }
}
