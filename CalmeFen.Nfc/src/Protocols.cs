namespace CalmeFen.Nfc
{
    /// <summary>
    /// These values are the protocol numbers sent to the reader, so they must not be renumbered.
    /// </summary>
    enum Protocols
    {
        FieldOff = 0x00,        // For turning the field off
        ISO15693 = 0x01,        // For all ISO15693 protocols (Vicinity etc)
        ISO14443A = 0x02,       // For all ISO14443 type A protocols (Mifare Classic, DESFire EV1)
        ISO14443B = 0x03,       // For all ISO14443 type B protocols
        ISO18092NFC = 0x04      // For all NFC Peer to Peer protocols
    }
}
