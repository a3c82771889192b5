/*
 * Adds an empty public constructor to the generated settings class.
 */
namespace JalleRa.Properties {
    
    internal sealed partial class Settings {
        
        public Settings() {
        }
    }
}
