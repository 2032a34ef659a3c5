/*
 * Exception that records which field failed a phone book check; only the internal constructors set
 * Field, and the public ones leave it null.
 */
using System;

namespace GenericUtilsNet
{
    public class PhoneBookValidationException : Exception
    {
	 public string Field { get; }

	 /// <summary>
	 /// A null field gives an empty message, while Field itself stays null.
	 /// </summary>
	 internal PhoneBookValidationException(string field) : base(field ?? "")
	 {
            Field = field;
	 }

	 internal PhoneBookValidationException(string field, string message) : base(message)
	 {
		Field = field;
	 }

	 public PhoneBookValidationException() : base()
	 {
            
	 }

	 public PhoneBookValidationException(string message, Exception innerException) : base(message, innerException)
	 {
            
	 }
    }
}
