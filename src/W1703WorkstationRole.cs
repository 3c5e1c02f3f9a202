namespace SchiesssportManagerW
{
    internal enum W1703WorkstationRole
    {
        W1,
        W2
    }
}
