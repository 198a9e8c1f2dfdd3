// Small replacement for the SLMA modding library: a loader set up once, whose SDic["bases"] holds
// each unit base of the game's content database under its name.
using System.Collections.Generic;
using System.Linq;
using DM;
using Object = UnityEngine.Object;

namespace SLMA
{
    public class SLMALoader
    {
        static SLMALoader instance;
        ContentDatabase database;

        public static Dictionary<string, Dictionary<string, Object>> SDic;

        public static SLMALoader GetInstance()
        {
            // Set up once for each content database, so a new game gets its own bases.
            ContentDatabase database = ContentDatabase.Instance();
            if (instance == null || instance.database != database)
            {
                instance = new SLMALoader { database = database };
                SDic = new Dictionary<string, Dictionary<string, Object>>
                {
                    ["bases"] = database.LandfallContentDatabase.UnitBases.ToDictionary(b => b.name, b => (Object)b)
                };
            }
            return instance;
        }
    }
}
