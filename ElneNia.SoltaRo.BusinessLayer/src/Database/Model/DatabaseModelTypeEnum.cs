/*
 * Model types for IDatabaseService.Create: None is zero and Cube is one.
 */
namespace ElneNia.SoltaRo.BusinessLayer.Database.Model;

public enum DatabaseModelTypeEnum
{
    None = 0,
    Cube
}
