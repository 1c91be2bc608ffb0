/*
 * Hands startup to UIKit, which runs the app with AppDelegate.
 */
namespace priritia
{
    public class Program
    {
        static void Main(string[] args)
        {
            UIKit.UIApplication.Main(args, null, typeof(AppDelegate));
        }
    }
}
