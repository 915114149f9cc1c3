/*
 * Declares an API controller that has no actions.
 */
using System.Web.Http;
using Newtonsoft.Json.Linq;
using CydeDex.utility;

namespace CydeDex.WebAPI.Controllers
{
    public class WXOperationController : ApiController
    {
    }
}
