/*
 * Five text fields that GetRegistrationInformations fills, in order, from the lines of the
 * registration text.
 */
namespace Common.Models
{
    public class RegistrationDataModel
    {
        public string Name { get; set; }
        public string LastName { get; set; }
        public string Company { get; set; }
        public string Email { get; set; }
        public string Country { get; set; }
    }
}
