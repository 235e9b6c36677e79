using Brarovo.Front.Api.Data.Orders;
using Waiter.Shared.Enums;

namespace WaiterServer.Application.Extensions
{
    public static class OrderItemCourseExtensions
    {
        public static CourseNumber ToCourse(this OrderItemCourse orderItemCourse)
        {
            // Relies on an implicit conversion from OrderItemCourse to CourseNumber.
            return (CourseNumber)orderItemCourse;
        }
    }
}
