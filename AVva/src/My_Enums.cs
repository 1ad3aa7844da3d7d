/*
 * Card model ids, with Cnt equal to their count, and three view sizes.
 */
namespace AVva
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
   		    MINI=0,
    		SMALL=1,
    		LARGE=2,
		}
} // namespace AVva
