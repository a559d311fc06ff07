namespace WebAdmin.WebApi.Models
{
    public class BranchRequest
    {
        public string Name { get; set; }
    }
}
