/*
 * Result shape for deactivation: a success flag plus an error message and error type.
 */
namespace AlmeFen.Client.Model
{
    public class DeactivateResponseDto
    {
        public bool Success { get; set; }
        public string ErrorMessage { get; set; }
        public string ErrorType { get; set; }
    }
}
