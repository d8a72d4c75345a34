/*
 * WCF contract that answers HTTP GET requests with streams: the help page, plus named script and
 * style resources.
 */
using System.ServiceModel;
using System.ServiceModel.Web;
using System.IO;

namespace GalteMex.ActiveDirectory.WCF.WindowsService
{
    [ServiceContract]
    public interface IConfigHelperWebpage
    {
        [OperationContract]
        [WebGet]
        Stream html();

        [OperationContract]
        [WebGet]
        Stream getjs(string res);

        [OperationContract]
        [WebGet]
        Stream getcss(string res);
    }
}
