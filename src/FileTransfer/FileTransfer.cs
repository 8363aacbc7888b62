/*
 * Declares a callback type that takes one FtpNotification argument.
 */
namespace DorroVan.FileTransfer {
	public delegate void ServerNotificationHandler(FtpNotification transferData);
}
