/*
 * Numeric attribute type ids that AddJEV stores in the attributetypeid column of
 * jobsattributesvalues; ProcessAgentData casts a member to int for each value it writes.
 */
namespace RTAgentDeep
{
    /// <summary>
    /// The numbers are fixed ids with gaps, such as 8 to 11. Changing one changes which attribute
    /// type every value of that kind is written under.
    /// </summary>
    enum attributesValues
    {
        status = 1,
        street_address = 2,
        city = 3,
        state = 4,
        zipcode = 5,
        latitude = 6,
        longitude = 7,
        price = 8,
        beds = 11,
        baths = 12,
        year_build = 13,
        advertiser_photo = 16,
        agent_name = 23,
        agent_mobile_phone = 24,
        agent_office = 25,
        sqft_of_the_property = 27,
        agent_email = 40,
        agent_website = 44,
        office_phone = 47,
        advertiser_company = 49,
        logo = 78,
        mls = 82,
        dateposted = 96,
        real_estate_url = 117,
        seller_agent_name = 597,
        seller_office = 598,
        agent_languages = 5207,
        agent_about_me = 5209,
        agent_specialities = 5210,
        agent_experience = 5214,
        agent_part = 5215
    }
}
