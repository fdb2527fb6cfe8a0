using System.Collections.Generic;

/// <summary>
/// Has a list of recepients.
/// </summary>
namespace JalvaTo
{
    // Has a list of recepients
    public class Recipients
    {
        /// <summary>
        /// All recepients.
        /// </summary>
        public List<Recipient> EmailRecipients { get; set; }

        /// <summary>
        /// Ctor.
        /// </summary>
        public Recipients()
        {
            // Never null after construction, so callers can read Count without a check.
            EmailRecipients = new List<Recipient>();
        }


        /// <summary>
        /// Adds to the list of recipients recepients of the certain type.
        /// </summary>
        /// <param name="recipientIds"> List of recepietn`s id's.</param>
        /// <param name="type"> Recipient type. </param>
        public void AddRecipients(List<long> recipientIds, RecipientType type)
        {
            // Null and empty lists are skipped quietly.
            if (recipientIds == null || recipientIds.Count == 0)
                return;

            // Duplicate ids are kept, so each one becomes its own reference row later.
            foreach (var recipientId in recipientIds)
                EmailRecipients.Add(new Recipient(recipientId, type));
        }

        /// <summary>
        /// Adds to the list of recipients recepients from type 'RecipientType.From'.
        /// </summary>
        /// <param name="recipientIds">
        /// List of recepietn`s id's.
        /// </param>
        public void AddRecipientsFrom(List<long> recipientIds)
        {
            AddRecipients(recipientIds, RecipientType.From);
        }

        /// <summary>
        /// Adds to the list of recipients recepients from type 'RecipientType.To'.
        /// </summary>
        /// <param name="recipientIds">
        /// List of recepietn`s id's.
        /// </param>
        public void AddRecipientsTo(List<long> recipientIds)
        {
            AddRecipients(recipientIds, RecipientType.To);
        }

        /// <summary>
        /// Adds to the list of recipients recepients from type 'RecipientType.Cc'.
        /// </summary>
        /// <param name="recipientIds">
        /// List of recepietn`s id's.
        /// </param>
        public void AddRecipientsCc(List<long> recipientIds)
        {
            AddRecipients(recipientIds, RecipientType.Cc);
        }

        /// <summary>
        /// Adds to the list of recipients recepients from type 'RecipientType.Bcc'.
        /// </summary>
        /// <param name="recipientIds">
        /// List of recepietn`s id's.
        /// </param>
        public void AddRecipientsBcc(List<long> recipientIds)
        {
            AddRecipients(recipientIds, RecipientType.Bcc);
        }

        /// <summary>
        /// Adds to the list of recipients recepients from type 'RecipientType.ReplyTo'.
        /// </summary>
        /// <param name="recipientIds">
        /// List of recepietn`s id's.
        /// </param>
        public void AddRecipientsReplyTo(List<long> recipientIds)
        {
            AddRecipients(recipientIds, RecipientType.ReplyTo);
        }
    }
}
