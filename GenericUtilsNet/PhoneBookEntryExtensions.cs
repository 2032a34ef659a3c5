/*
 * Classifies phone book entries by their Tag as CRM or Office 365 entries, and checks an entry's
 * fields before it is stored. Validate checks each number slot in turn through IsValidPhone, which
 * lets blank slots pass, then checks the email slot and finally requires a name and a number. The
 * first failed check throws a PhoneBookValidationException naming that field, so each call reports
 * at most one problem.
 */
using System;
using TCX.Configuration;

namespace GenericUtilsNet
{
    public static class PhoneBookEntryExtensions
    {
        /// <summary>
        /// Any non-empty Tag that does not begin with "[CRM" counts: Tag "abc" gives true, Tag
        /// "[CRM]x" gives false, and a null or empty Tag gives false.
        /// </summary>
        public static bool IsOffice365Entry(this PhoneBookEntry contact)
        {
            return !string.IsNullOrEmpty(contact.Tag) && !contact.IsCrmEntry();
        }
        public static bool IsCrmEntry(this PhoneBookEntry contact)
        {
            // The ordinal comparison is case-sensitive, so "[crm" does not match. A null Tag gives
            // false through the ?? operator.
            return contact.Tag?.StartsWith("[CRM", StringComparison.Ordinal) ?? false;
        }


        /// <summary>
        /// Null, empty or whitespace values count as valid so that optional slots pass. Only filled
        /// values go to GenericValidators.IsValidPhone.
        /// </summary>
        private static bool IsValidPhone(string phoneNumber)
        {
            return string.IsNullOrWhiteSpace(phoneNumber) || GenericValidators.IsValidPhone(phoneNumber);
        }
        /// <summary>
        /// The checks run in a fixed order and stop at the first failure, so the exception names
        /// only the earliest bad field.
        /// </summary>
        public static void Validate(this PhoneBookEntry contact)
        {

            if (!IsValidPhone(contact.PhoneNumber))
            {
                throw new PhoneBookValidationException("Mobile");
            }
            if (!IsValidPhone(contact.AddressNumberOrData0))
            {
                throw new PhoneBookValidationException("Mobile2");
            }
            if (!IsValidPhone(contact.AddressNumberOrData1))
            {
                throw new PhoneBookValidationException("Home");
            }
            if (!IsValidPhone(contact.AddressNumberOrData2))
            {
                throw new PhoneBookValidationException("Home2");
            }
            if (!IsValidPhone(contact.AddressNumberOrData3))
            {
                throw new PhoneBookValidationException("Business");
            }
            if (!IsValidPhone(contact.AddressNumberOrData4))
            {
                throw new PhoneBookValidationException("Business2");
            }
            // AddressNumberOrData5 holds an email, so it is checked as an email with a length
            // limit of 254 rather than as a phone number. A blank value is allowed.
            if (!string.IsNullOrWhiteSpace(contact.AddressNumberOrData5) && !GenericValidators.IsValidEmail(contact.AddressNumberOrData5, 254))
            {
                throw new PhoneBookValidationException("Email");
            }
            if (!IsValidPhone(contact.AddressNumberOrData7))
            {
                throw new PhoneBookValidationException("BusinessFax");
            }
            if (!IsValidPhone(contact.AddressNumberOrData8))
            {
                throw new PhoneBookValidationException("HomeFax");
            }
            if (!IsValidPhone(contact.AddressNumberOrData9))
            {
                throw new PhoneBookValidationException("Pager");
            }
            // At least one of first name, last name or company must be non-blank. The field
            // reported is "FirstName", together with a second string.
            if (string.IsNullOrWhiteSpace(contact.FirstName) && string.IsNullOrWhiteSpace(contact.LastName) && string.IsNullOrWhiteSpace(contact.CompanyName))
            {
                throw new PhoneBookValidationException("FirstName", "WARNINGS.CONTACTS_SPECIFY_NAME_SURNAME_COMPANY");
            }
            // Only PhoneNumber and AddressNumberOrData0 to 4 count toward the required number. A
            // contact whose only number is a pager or fax number still throws "PhoneNumber".
            if (string.IsNullOrWhiteSpace(contact.PhoneNumber) && string.IsNullOrWhiteSpace(contact.AddressNumberOrData0) &&
                string.IsNullOrWhiteSpace(contact.AddressNumberOrData1) && string.IsNullOrWhiteSpace(contact.AddressNumberOrData2) &&
                string.IsNullOrWhiteSpace(contact.AddressNumberOrData3) && string.IsNullOrWhiteSpace(contact.AddressNumberOrData4))
            {
                throw new PhoneBookValidationException("PhoneNumber", "WARNINGS.CONTACTS_SPECIFY_PHONE_NUMBER");
            }
        }
    }
}
