namespace SeltaVan
{
    /// <summary>
    /// Sorts the literal types by who evaluates them: those the zone server checks through the
    /// OPSWAT agent, and the device checks of its version 4 engine. Both need the advanced EPC
    /// agent on the endpoint.
    /// </summary>
    public static class Zone
    {
        public static bool IsZoneServerLiteral(LiteralType literalType)
        {
            return literalType == LiteralType.OPSWATAV || literalType == LiteralType.OPSWATPFW || literalType == LiteralType.OPSWATAS;
        }

        public static bool IsDeviceLiteral(LiteralType literalType)
        {
            return literalType == LiteralType.OPSWATAM4 || literalType == LiteralType.OPSWATPFW4;
        }
    }
}
