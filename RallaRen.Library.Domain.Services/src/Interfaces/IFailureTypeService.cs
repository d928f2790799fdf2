/*
 * Contract for reading every failure type as a list.
 */
namespace RallaRen.Library.Domain.Services.Interfaces
{
  using System.Collections.Generic;
  using RallaRen.Library.Entities;


  public interface IFailureTypeService
  {
    List<FailureType> GetAll();
  }
}
