/*
 * Pairs one Person with the stat status string.
 */
namespace PeltaRio.Core.Models.People
{
    public class PersonGetInfoResponse
    {
        public Person person { get; set; }
        public string stat { get; set; }
    }
}
