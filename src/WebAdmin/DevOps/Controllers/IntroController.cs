using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace WebAdmin.DevOps.Controllers
{
    /// <summary>
    /// The page that introduces plugs and mergebots.
    /// </summary>
    [Area("DevOps")]
    [Authorize]
    public class IntroController : Controller
    {
        public IActionResult Index()
        {
            return View();
        }
    }
}
