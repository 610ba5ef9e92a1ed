/*
 * Journal entry permission flags, plus two derived intercompany-elimination rights.
 */
namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Authentication.User.Roles
{
    public class UserAppRoles
    {
        public bool JECanSave { get; set; }
        public bool JECanApprove { get; set; }
        public bool JECanApproveOwn { get; set; }
        public bool JECanPost { get; set; }
        public bool JECanPostOwn { get; set; }
        public bool JECanUnpost { get; set; }
        public bool JECanUnpostOwn { get; set; }
        public bool JECanDelete { get; set; }
        public bool ICElimsCanRun
        {
            get
            {
                return JECanSave;
            }
        }
        /// <summary>
        /// Needs all three flags. Save and unpost without unpost-own gives false.
        /// </summary>
        public bool ICElimsCanGenerateJournals
        {
            get
            {
                return JECanSave && JECanUnpost && JECanUnpostOwn;
            }
        }
    }
}
