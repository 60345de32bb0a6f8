/*
 * The product name, used as the caption of message boxes.
 */
namespace Lanrora.BrandingHelper
{
    public static class BrandingHelper
    {
        public const string BrandName = "Lanrora Workspace";
    }
}
