/*
 * Lists the message fields a search can refer to, each with a fixed number from 0 to 35.
 * IFT.GetFacet takes one of these as its field argument. Because the numbers are explicit,
 * reordering the members keeps their values, but renumbering a member changes it.
 */
using System;
using FTObjects;


namespace FTObjects
{
    public enum Fields
    {
        Id = 0,
        Name = 1,
        From = 2,
        To = 3,
        Owner = 4,
        RecDate = 5,
        Size = 6,
        Path = 7,
        IsLocked = 8,
        Class = 9,
        IsArchived = 10,
        Version = 11,
        MBXID = 12,
        Mailbox = 13,
        HitHighlightedSummary = 14,
        HasAttachment = 15,
        IsAttachment = 16,
        MachineName = 17,
        IsDeleted = 18,
        Rank = 19,
        Cc = 20,
        Bcc = 21,
        TextBody = 22,
        RTFBody = 23,
        HTMLBody = 24,
        Mail_FlagDueBy = 25,
        Mail_FlagDueByNext = 26,
        Mail_FlagComplete = 27,
        Mail_Security = 28,
        Mail_Sensitivity = 29,
        Mail_Priority = 30,
        ArchivedSize = 31,
        ShortcutSize = 32,
        UncompressedSize = 33,
        ArchivedDate = 34,
        LastModificationDate = 35,
    }
}
