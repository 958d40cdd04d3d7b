/*
 * Carries one print request to PrintService: the file, log labels, a profile name and optional
 * overrides for the profile's printer, tray and copies.
 */
namespace MailPrint.Services;

public class PrintJob
{
    public string FilePath { get; set; } = "";
    public string MailSubject { get; set; } = "";
    public string MailFrom { get; set; } = "";
    public string? ProfileName { get; set; }            // leer: erstes Profil
    public string? PrinterOverride { get; set; }
    public string? PaperSourceOverride { get; set; }
    public int? CopiesOverride { get; set; }
}
