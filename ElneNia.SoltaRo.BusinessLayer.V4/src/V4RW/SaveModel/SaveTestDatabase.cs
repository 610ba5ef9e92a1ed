/*
 * Groups one job with its reports, parameters and recipients as a single saved object.
 */
namespace ElneNia.SoltaRo.BusinessLayer.V4.Database.V4RW.SaveModel;

public class SaveTestDatabase
{
    public SaveJobModel Job { get; set; }
    public List<SaveReportModel> Reports { get; set; } = new();
    public List<SaveParameterModel> Parameters { get; set; } = new();
    public List<SaveRecipientModel> Recipients { get; set; } = new();
}
