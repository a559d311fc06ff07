/*
 * Answers GET api/v1/health with the executing assembly's version, wrapped in a small JSON record.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System.Reflection;

namespace WebAdmin.WebApi.Controllers
{
    [ApiController]
    [Area("WebApi")]
    [Route("api/v1")]
    [Produces("application/json")]
    public class HealthController : ControllerBase
    {
        [HttpGet]
        [Route("health")]
        [ProducesResponseType(typeof(HealthModel), 200)]
        public IActionResult Health()
        {
            // When the assembly name has no version, the ?. operator leaves the Version field
            // null.
            return Ok(new HealthModel(Assembly.GetExecutingAssembly().GetName().Version?.ToString()));
        }

        private record HealthModel(
            string Version);
    }
}
