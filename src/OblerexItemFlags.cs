/*
 * Declares two [Flags] enums whose members are distinct powers of two, so several values can be
 * stored together in one int and tested with a bitwise AND.
 */
using System;

namespace Server.SF_CeDiManager
{
    [Flags]
    internal enum OblerexItemType : int
    {
        None = 0,
        CodiciABarre = 1,
        InOfferta = 2,
        Abbigliamento = 4,
        Distinta = 8
    }

    [Flags]
    internal enum OblerexItemState : int
    {
        None = 0,
        /// <summary>
        /// For example, DaInviareCasse | VendereAPeso gives 3, and clearing either bit leaves the
        /// other.
        /// </summary>
        DaInviareCasse = 1,
        VendereAPeso = 2,
        GestitoDaHost = 4,
        Cancellare = 8,
        Multiprezzo = 16,
        ScontiSelettivi = 32,
        ListinoLibero = 64,
        DaInviareBilance = 128,
        EsclusoCalcoloBollini = 256
    }
}
