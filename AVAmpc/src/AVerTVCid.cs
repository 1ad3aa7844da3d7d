namespace AVAmpc
{
    enum AVerTVCid
    {
        Nocard,
        M116,   /* for AVerTV M116/755/785 */
        A16D,
        M780,
        /// <summary>
        /// Number of card ids; also the result when the name lookup falls through.
        /// </summary>
        Cnt
    };
}
