namespace PostProcessPAMSearchIndex
{
    /// <summary>
    /// ATTACHMENTTYPE of a stored part: the message's envelope and original, streams and vCards;
    /// any other value is an attachment.
    /// </summary>
    public enum AttachmentType
    {
        MAIL_ENVELOPE = -2,
        ATTACHMENT_ORIGINAL = -1,
        STREAM = 10,
        VCARD = 11
    }
}
