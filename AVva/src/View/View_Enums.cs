/*
 * Copies AVva's card ids and view sizes; Sticker's unqualified uses resolve to these.
 */
namespace AVva.View
{
    enum AVerTVCid
    {
       Nocard = 0,
       M116 = 1,
       A16D = 2,
       M780 = 3,
       AVerCard = 4,
       Cnt = 5,
    }

    enum VideoSize 
    { 
        MINI, 
        SMALL,
    	LARGE
    };
    
} //namespace AVva.View
