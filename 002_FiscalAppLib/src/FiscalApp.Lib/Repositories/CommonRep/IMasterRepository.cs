namespace FiscalApp.Lib.Repositories.CommonRep
{
    // The Master Repositories
    public interface IMasterRepository<T> where T : class
    {
        /// <summary>
        /// Retrieves all records of type T, regardless of whether they are active or inactive.
        /// </summary>
        /// <returns>An enumerable collection of all items of type T.</returns>
        Task<IEnumerable<T>> GetAllAsync();

        /// <summary>
        /// Retrieves only the active/live records of type T.
        /// </summary>
        /// <returns>An enumerable collection of active items of type T.</returns>
        Task<IEnumerable<T>> GetActiveAsync();

        /// <summary>
        /// Retrieves a specific record by its unique identifier.
        /// </summary>
        /// <param name="id">The TrId (Transaction Identifier) of the record.</param>
        /// <returns>The found item of type T, or null if not found.</returns>
        Task<T?> GetByIdAsync(int id);

        /// <summary>
        /// Adds a new record to the repository.
        /// </summary>
        /// <param name="model">The model to be added.</param>
        Task<bool> AddAsync(T model);

        /// <summary>
        /// Updates an existing record.
        /// </summary>
        /// <param name="model">The model with updated information.</param>
        Task<bool> UpdateAsync(T model);

        /// <summary>
        /// Toggles the active status of a record.
        /// </summary>
        /// <param name="id">The item ID.</param>
        /// <param name="isActive">True to activate, false to deactivate.</param>
        Task<bool> ToggleStatusAsync(int id, bool isActive);

        /// <summary>
        /// Deletes a record from the repository.
        /// </summary>
        /// <param name="id">The item ID.</param>
        Task<bool> DeleteAsync(int id);

        /// <summary>
        /// This method checks if the model is exist on SQL database and optimize the throughput as per Db data
        /// </summary>
        /// <param name="model"></param>
        /// <returns>True if model ID different the ID from Db</returns>
        Task<bool> ValidateAndOptimizeModelAsync(T model);
    }
}
