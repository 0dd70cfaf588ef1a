/*
 * Two shared instances with no fields act as markers, told apart only by reference.
 */
namespace Cyvaza.Odin.Controls.About
{
	public class EnterLicenseInfoMessage
	{
		public static readonly EnterLicenseInfoMessage Serial = new EnterLicenseInfoMessage();
		public static readonly EnterLicenseInfoMessage LicenseText = new EnterLicenseInfoMessage();
	}
}
