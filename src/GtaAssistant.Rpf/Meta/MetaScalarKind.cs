/*
 * Kinds of scalar value; MetaXml renders Vector and Text specially.
 */
namespace GtaAssistant.Rpf.Meta;

public enum MetaScalarKind
{
    Integer,
    Float,
    Boolean,
    Vector,
    Text,
}
