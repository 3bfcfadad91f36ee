/*
 * Empty internal class with only a parameterless constructor.
 */
namespace lornetec.HisInfoPostNet2 {

    internal class response {
        public response() {
        }
    }
}
