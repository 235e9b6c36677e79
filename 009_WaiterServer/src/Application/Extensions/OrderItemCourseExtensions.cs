/*
 * Converts an order-item course to the shared CourseNumber enum by a plain numeric cast, so values
 * outside the enum's range pass through unchecked.
 */
using Brarovo.Front.Api.Data.Orders;
using Waiter.Shared.Enums;

namespace WaiterServer.Application.Extensions
{
    public static class OrderItemCourseExtensions
    {
        public static CourseNumber ToCourse(this OrderItemCourse orderItemCourse)
        {
            // OrderItemCourse and CourseNumber number the courses alike.
            return (CourseNumber)orderItemCourse;
        }
    }
}
