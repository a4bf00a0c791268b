/*
 * Base for the five response models here: success flag, error code and message, and conversation
 * id.
 */
namespace Telbeto.PaymentSystem.Rubikpara.Model
{
    public class RubikparaResponse
    {
        public bool IsSucceed { get; set; }
        public string ErrorCode { get; set; }
        public string ErrorMessage { get; set; }
        public string ConversationId { get; set; }
    }
}
