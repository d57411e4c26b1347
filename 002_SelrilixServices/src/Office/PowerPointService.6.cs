using Selrilix.Core.Services;

namespace Selrilix.Services.Office;

public partial class PowerPointService : IPowerPointService, IOfficeToolService
{
}
