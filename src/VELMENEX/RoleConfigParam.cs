/*
 * Holds one Role value, parsed from exactly "Master", "master", "Slave" or "slave". Any other
 * spelling, such as "MASTER", yields null, and both bounds are Role.Master.
 */
namespace VELMENEX
{
	public class RoleConfigParam : ConfigParam<Role>
	{
		public RoleConfigParam(string name, string descr, bool restricted, string dflt) : base(name, descr, restricted, dflt, 1, Role.Master, Role.Master) { }

		public override string ValueAsString()
		{
			return Value[0].ToString();
		}

		protected override Role[] ConvertString(string s)
		{
			if (s == "Master" || s == "master")
				return new Role[] { Role.Master };
			else if (s == "Slave" || s == "slave")
				return new Role[] { Role.Slave };
			else
				return null;
		}

		public override string ParamType()
		{
			return "rolep";
		}
	}
}
