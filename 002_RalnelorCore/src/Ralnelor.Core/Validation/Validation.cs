using Ralnelor.Core;

namespace Ralnelor.Core.Validation;

public enum Severity { Error, Warning, Hint }
