/*
 * Lets a processor claim domain commands and supply their tenant endpoint and named HTTP client.
 */
using TELTATRO.CQRS.Core.Base;

namespace TELTATRO.MobileInfrastructure.CommandProcessing;

public interface IServiceCommandProcessor
{
    bool CanProcess(DomainCommand command);
    string GetCommandEndpoint(DomainCommand command, string tenantCode);
    string GetHttpClientName();
}
