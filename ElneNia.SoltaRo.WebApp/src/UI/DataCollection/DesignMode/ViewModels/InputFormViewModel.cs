/*
 * Wraps an InputForm for the design view, exposing its contact and approvers as settable
 * properties. Each assignment raises OnUpdate with this view model. It also carries the form's
 * report name and the creation date of an optional input file.
 */
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Storage.Model;

namespace ElneNia.SoltaRo.WebApp.UI.DataCollection.DesignMode.ViewModels
{
    public class InputFormViewModel
    {
        private string _contactId;
        private List<string> _approverIds;

        public string Id { get; set; }

        public string ContactId
        {
            get => _contactId;
            set
            {
                _contactId = value;
                OnUpdate?.Invoke(this);
            }
        }

        public List<string> ApproverIds
        {
            get => _approverIds;
            set
            {
                // The assigned list is copied, so later changes to the caller's list do not reach
                // this model; assigning null throws.
                _approverIds = value.ToList();
                OnUpdate?.Invoke(this);
            }
        }

        public string Report { get; }

        public DateTime? ReportUpdated { get; }

        public event Action<InputFormViewModel> OnUpdate;

        public InputForm InputForm { get; }

        public InputFormViewModel()
        {
        }

        public InputFormViewModel(InputForm inputForm, InputFile inputFile)
        {
            Id = inputForm.Id;
            InputForm = inputForm;
            ReportUpdated = inputFile?.CreatedDate;
            Report = InputForm?.FormNameWithoutExtension;
            // Backing fields are set directly, so construction raises no OnUpdate.
            _contactId = InputForm?.ContactId;
            _approverIds = InputForm?.ApproverIds.ToList();
        }
    }
}
