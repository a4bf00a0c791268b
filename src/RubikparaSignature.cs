/*
 * Record pairing a nonce, a signature string and a conversation id.
 */
namespace Telbeto.PaymentSystem.Rubikpara;

record RubikparaSignature(string Nonce, string Signature, string ConversationId);
