/*
 * Plain record of a developer account, as IDeveloperMember stores and returns it.
 */
namespace Grain.State.StateEntitys
{
    public class Developer
    {
        public string User { get; set; }
        public string Password { get; set; }
        public string Name { get; set; }
        public string FaceImg { get; set; }
    }
}
