using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace CyveRia
{
    /// <summary>
    /// An application named in a macro's or group's filter lists; only whether it is a mobile one
    /// is used.
    /// </summary>
    public class MacroApplication
    {
        public bool IsMobile { get; set; }

        /// <summary>
        /// Same one-key-per-object format as Macro and MacroGroup.
        /// </summary>
        public static MacroApplication GetObjectFromJson(JArray props)
        {
            var returnObject = new MacroApplication();
            foreach (var item in props)
            {
                if (item is JArray)
                {
                    foreach (var mitem in (item as JArray))
                    {
                        if (mitem is JObject)
                        {
                            var pitem = (mitem as JObject).ToObject<Dictionary<string, object>>();
                            object returnValue;
                            if (pitem.TryGetValue("IsMobile", out returnValue))
                            {
                                returnObject.IsMobile = (bool)returnValue;
                            }
                        }
                    }
                }
            }
            return returnObject;
        }
    }
}
